/*
 * Holds the static state shared by every ClashManager instance: view flags for inverted selections
 * and dimming, clash zones keyed by GUID, link settings and project identifiers, CSV column
 * titles, and lookup caches keyed by Navisworks instance GUID or ACC URN. Since these fields are
 * static, their values outlive any single control and persist for the whole process.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Clash;
using Autodesk.Navisworks.Api.Interop.ComApi;
using RenneMex.Clash_Detection.Support_Classes;
using LiveCharts;
using LiveCharts.Wpf;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using ColumnDefinition = System.Windows.Controls.ColumnDefinition;
using Control = System.Windows.Controls.Control;
using DataFormats = System.Windows.DataFormats;
using DataObject = System.Windows.DataObject;
using RowDefinition = System.Windows.Controls.RowDefinition;
using MessageBox = System.Windows.MessageBox;
using System.Net.Http;
using System.Reflection;
using System.Drawing;
using Size = System.Windows.Size;
using System.Security.Policy;
using Newtonsoft.Json;
using Application = Autodesk.Navisworks.Api.Application;
using System.Windows.Threading;
using Path = System.IO.Path;


namespace RenneMex.Clash_Detection.UI
{
    public partial class ClashManager : UserControl
    {
        // ="[1234], more text"
        private static readonly System.Text.RegularExpressions.Regex GroupNumberRegex = new System.Text.RegularExpressions.Regex(@"\[(\d+)\]", System.Text.RegularExpressions.RegexOptions.Compiled);
        public static bool vpChanged = false;
        public static bool RefreshInverted = false; // Flag to know if the selection includes inverse logic and should refresh the view
        /// <summary>
        /// Starts as an empty collection, so items can be added without a null check, unlike
        /// hiddenElements, which starts null.
        /// </summary>
        public static ModelItemCollection mInverted = new ModelItemCollection();
        public static ModelItemCollection hiddenElements = null;
        internal static bool _dimApplied = false; // true only when we actually applied white overrides
        /// <summary>
        /// Holds one zone string per GUID; writing through the indexer replaces an earlier value,
        /// while Add with an existing key throws.
        /// </summary>
        public static Dictionary<Guid, string> dictionaryofClashZones = new Dictionary<Guid, string>();

        // Autodesk B360 link variables
        private static string clientId = "YOUR_CLIENT_ID";
        private static string clientSecret = "YOUR_CLIENT_SECRET";
        private static string redirectUri = "http://localhost:8080/";
        private static string scopes = "data:create data:read data:write account:read";

        public static bool B360 = false;
        public static bool B360pass = false;
        /// <summary>
        /// Both identifiers stay null until assigned, so a null test tells an unset project from a
        /// chosen one.
        /// </summary>
        public static string containerId = null;
        public static string currentProjectId = null;

        public static FolderItem EZ_CM_Issues_Folder = null;


        /// <summary>
        /// Twelve column titles in output order; each row written beneath them must supply its
        /// values in this same order.
        /// </summary>
        private static readonly string[] CsvHeader = new[]
        {
            "Clash Test", "Group", "Clash", "Status", "Assigned To",
            "Level", "Zone", "Found", "Approved", "Approved By", "Clash Point", "ACC Issue"
        };


        /// <summary>
        /// Maps a clash test GUID to its array of model items, so the array can be reused instead
        /// of rebuilt.
        /// </summary>
        private static readonly Dictionary<Guid, ModelItem[]> _testAnchorCache = new Dictionary<Guid, ModelItem[]>();
        /// <summary>
        /// A list, not a dictionary, so it keeps insertion order and can hold the same group path
        /// more than once.
        /// </summary>
        private static readonly List<(string GroupPath, string Zone)> _pendingZoneWrites = new List<(string GroupPath, string Zone)>();
        /// <summary>
        /// Looked up once when the type initializes; GetProperty returns null if ListBox has no
        /// such non-public instance property.
        /// </summary>
        private static readonly PropertyInfo AnchorItemProperty = typeof(ListBox).GetProperty("AnchorItem", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);

        private sealed partial class ClashSelectionUnion
        {
            /// <summary>
            /// Readable from anywhere, but only code inside ClashSelectionUnion can set it.
            /// </summary>
            public long BuildMs { get; private set; }
        }


        // Cache: Navisworks instance GUID -> ACC source file URN (derived from the document cache).
        private static readonly Dictionary<Guid, string> _urnByInstanceGuid = new Dictionary<Guid, string>();

        // Cache: ACC urn -> model units per meter.
        private static readonly Dictionary<string, double> _unitsPerMeterByUrn = new Dictionary<string, double>();
        /// <summary>
        /// Set.Add returns false for a URN already present, which lets each URN be handled once.
        /// </summary>
        private static readonly HashSet<string> _unitsLoggedUrns = new HashSet<string>();

        // Cache: ACC urn -> the placement baked into its ACC viewables.
        private static readonly Dictionary<string, ModelPlacement> _placementByUrn = new Dictionary<string, ModelPlacement>();
        private static readonly HashSet<string> _placementVerified = new HashSet<string>();
        /// <summary>
        /// Counts attempts per URN; a URN not yet tried has no entry rather than a zero.
        /// </summary>
        private static readonly Dictionary<string, int> _placementVerifyAttempts = new Dictionary<string, int>();


        public static bool _isAuthenticating = false;
        /// <summary>
        /// Initial and maximum count of 1, so at most one caller holds the lock at a time.
        /// </summary>
        public static readonly System.Threading.SemaphoreSlim _authLock = new System.Threading.SemaphoreSlim(1, 1);
    }
}
