using System;
using System.Collections.Generic;
using System.Linq;

namespace RenneMex.Clash_Detection.Add_ons
{
    /// <summary>
    /// Handlers run on the raising thread, in subscription order. Static events keep their
    /// subscribers alive until they unsubscribe.
    /// </summary>
    public static class AppEvents
    {
        public static event Action<string /*project*/, string /*issue*/, IDictionary<string, object>> IssueFieldsChanged;

        // Helper so callers can raise from anywhere that knows project/issue + fields
        public static void RaiseIssueFieldsChanged(string project, string issue, IDictionary<string, object> fields)
            => IssueFieldsChanged?.Invoke(project, issue, fields);

        public static event Action AssigneesChanged;
        public static void RaiseAssigneesChanged() => AssigneesChanged?.Invoke();

        /// <summary>Fires after the pin offsets change, so views showing pins can re-offset them.</summary>
        public static event Action PinOffsetsChanged;
        public static void RaisePinOffsetsChanged() => PinOffsetsChanged?.Invoke();

        public static event Action IssuesUpdated;
        public static void RaiseIssuesUpdated() => IssuesUpdated?.Invoke();

        /// <summary>Fired after an ACC status change so listeners can update cached
        /// statuses optimistically.</summary>
        public static event Action<List<string> /*issueGuids*/, string /*newApiStatus*/, List<string> /*permittedStatuses*/> IssueStatusesChangedOptimistic;
        /// <summary>
        /// permittedStatuses is null when the caller omits it, so handlers must accept null.
        /// </summary>
        public static void RaiseIssueStatusesChangedOptimistic(List<string> issueGuids, string newApiStatus, List<string> permittedStatuses = null)
            => IssueStatusesChangedOptimistic?.Invoke(issueGuids, newApiStatus, permittedStatuses);

        public static event Action<List<string> /*issueGuids*/, string /*newAssigneeName*/> IssueAssigneeChangedOptimistic;
        public static void RaiseIssueAssigneeChangedOptimistic(List<string> issueGuids, string newAssigneeName)
            => IssueAssigneeChangedOptimistic?.Invoke(issueGuids, newAssigneeName);

        /// <summary>Fires after ACC authentication so dependent surfaces can refresh.</summary>
        public static event Action ACCAuthenticated;
        public static void RaiseACCAuthenticated() => ACCAuthenticated?.Invoke();

        /// <summary>Fires when a caller wants the Clash Results view to find and open a
        /// specific clash by its test and clash GUIDs.</summary>
        public static event Action<System.Guid, System.Guid> GoToClashRequested;
        /// <summary>
        /// The test GUID comes first and the clash GUID second. Swapping them would still compile.
        /// </summary>
        public static void RaiseGoToClashRequested(System.Guid testGuid, System.Guid clashGuid)
            => GoToClashRequested?.Invoke(testGuid, clashGuid);

        /// <summary>Fires when a caller wants to select and zoom to an ACC issue.
        /// Returns true if at least one subscriber was invoked.</summary>
        public static event Action<string /*issueAccGuid*/> GoToIssueRequested;
        /// <summary>
        /// A true result only means a handler existed, not that the issue was found. An exception
        /// thrown by a handler propagates to the caller.
        /// </summary>
        public static bool RaiseGoToIssueRequested(string issueAccGuid)
        {
            // Copied to a local so that an unsubscribe after the null check cannot cause a null
            // invoke.
            var handler = GoToIssueRequested;
            if (handler == null) return false;
            handler.Invoke(issueAccGuid);
            return true;
        }
    }
}
