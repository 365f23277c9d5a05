/*
 * Plain data classes that hold the per-document working state and report the outcome of saving and
 * loading it. A DocumentSession carries the current sequence as GroupSnapshot steps, along with
 * recent and excluded values, options and a list of RunSnapshot records. Each RunSnapshot keeps
 * its own copy of a sequence, its exclusions and its options. SessionSaveResult and
 * SessionLoadResult only carry flags, a path, a message and the loaded session, and have no
 * behaviour of their own.
 */
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Plugins;
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;

namespace GarriRex.Services
{
    /// <summary>Snapshot of one sequence step.</summary>
    public class GroupSnapshot
    {
        public string DisplayValue { get; set; }
        public string StepColor { get; set; }
        public string StepType { get; set; }
        /// <summary>
        /// There is no initializer here, so SourceValues is null unless it is assigned.
        /// </summary>
        public List<string> SourceValues { get; set; }
    }

    /// <summary>
    /// Per-document working state: the sequence, recent and excluded values, options and recorded runs.
    /// </summary>
    public class DocumentSession
    {
        /// <summary>
        /// A newly constructed session starts at version 2.
        /// </summary>
        public int Version { get; set; } = 2;
        public DateTime SavedAtUtc { get; set; }
        public string ModelPath { get; set; }
        /// <summary>
        /// The list initializers mean a fresh session has empty lists rather than nulls, but the
        /// setters can still assign null.
        /// </summary>
        public List<GroupSnapshot> Sequence { get; set; } = new List<GroupSnapshot>();
        public List<string> RecentValues { get; set; } = new List<string>();
        public List<string> ExcludedValues { get; set; } = new List<string>();
        /// <summary>
        /// Options has no initializer, so it stays null until it is set.
        /// </summary>
        public PluginSettings Options { get; set; }
        public string LastRunFolderName { get; set; }
        public List<RunSnapshot> Runs { get; set; } = new List<RunSnapshot>();
    }

    /// <summary>One recorded run with its sequence, exclusions and options.</summary>
    public class RunSnapshot
    {
        public string FolderName { get; set; }
        public DateTime CreatedAtUtc { get; set; }
        public bool IsComplete { get; set; }
        public bool AssignmentsChanged { get; set; }
        public List<GroupSnapshot> Sequence { get; set; } = new List<GroupSnapshot>();
        public List<string> ExcludedValues { get; set; } = new List<string>();
        public PluginSettings Options { get; set; }
    }

    public class SessionSaveResult
    {
        public bool Success { get; set; }
        public bool IsRecovery { get; set; }
        public string Path { get; set; }
        public string Error { get; set; }
    }

    public class SessionLoadResult
    {
        public DocumentSession Session { get; set; }
        public string Path { get; set; }
        public string Warning { get; set; }
    }
}
