/*
 * Builds the attribute dictionary for an issue update and turns the update's HTTP status into a
 * result.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;

namespace RenneMex.Clash_Detection.Support_Classes
{
    public static class IssueUpdatePayload
    {
        public static bool IsUpdated(HttpStatusCode status, string responseBody)
        {
            // A 404 yields false rather than an error. Any 2xx yields true, and other codes, such
            // as 409, throw with the status name and response body.
            if (status == HttpStatusCode.NotFound) return false;
            if ((int)status >= 200 && (int)status < 300) return true;
            throw new HttpRequestException(string.Format("Issue update failed ({0}): {1}", status, responseBody));
        }

        public static Dictionary<string, object> Create(string title, string status, string assignee, string location,
            List<string> watchers = null, object linkedDocuments = null)
        {
            var attributes = new Dictionary<string, object>();
            if (title != null) attributes["title"] = IssueWritePolicy.Trim(title, 100);
            if (status != null) attributes["status"] = status;
            // An empty assignee is left out together with its type, while an empty title is still
            // sent. Any null argument leaves its key absent from the payload.
            if (!string.IsNullOrEmpty(assignee))
            {
                attributes["assignedTo"] = assignee;
                attributes["assignedToType"] = "user";
            }
            if (!string.IsNullOrEmpty(location)) attributes["locationDetails"] = IssueWritePolicy.Location(location);
            if (watchers != null) attributes["watchers"] = watchers;
            if (linkedDocuments != null) attributes["linkedDocuments"] = linkedDocuments;
            return attributes;
        }
    }
}
