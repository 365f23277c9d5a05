// The add-in's user settings (what Visual Studio generates from Settings.settings): each is kept per user
// and starts at the default given here.
namespace RenneMex.Properties
{
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase
    {
        /// <summary>
        /// Single shared instance, created once when the class is first used. Synchronized wraps it
        /// so that getting and setting values is synchronized between threads. Every property below
        /// goes through the base indexer under a string key equal to its own name. A key that
        /// matches no declared setting throws SettingsPropertyNotFoundException, so renaming a
        /// property means renaming its key too.
        /// </summary>
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        /// <summary>
        /// Q through Space are ushort settings kept for each user. Until a value has been saved for
        /// the user, the default text is converted to ushort by the type's converter. Once a value
        /// is saved, the stored value wins and the default no longer matters.
        /// </summary>
        [global::System.Configuration.UserScopedSetting]
        [global::System.Configuration.DefaultSettingValue("81")]
        public ushort Q
        {
            // The indexer hands back the value boxed as the declared type, ushort, so this
            // unboxing cast matches. Unboxing it as int, for example, would throw
            // InvalidCastException, even though every ushort fits in an int.
            get => (ushort)this["Q"];
            // Assigning raises the base class's SettingChanging and PropertyChanged events and
            // changes only the in-memory value. The value reaches the user's configuration only
            // when Save is called on this instance, and is lost at exit otherwise.
            set => this["Q"] = value;
        }

        /// <summary>
        /// The nineteen ushort defaults, from Q down to Space, all differ from one another. Nothing
        /// here keeps them distinct after a user changes them, so two of these settings can end up
        /// equal.
        /// </summary>
        [global::System.Configuration.UserScopedSetting]
        [global::System.Configuration.DefaultSettingValue("87")]
        public ushort W
        {
            get => (ushort)this["W"];
            set => this["W"] = value;
        }

        [global::System.Configuration.UserScopedSetting]
        [global::System.Configuration.DefaultSettingValue("69")]
        public ushort E
        {
            get => (ushort)this["E"];
            set => this["E"] = value;
        }

        [global::System.Configuration.UserScopedSetting]
        [global::System.Configuration.DefaultSettingValue("82")]
        public ushort R
        {
            get => (ushort)this["R"];
            set => this["R"] = value;
        }

        [global::System.Configuration.UserScopedSetting]
        [global::System.Configuration.DefaultSettingValue("84")]
        public ushort T
        {
            get => (ushort)this["T"];
            set => this["T"] = value;
        }

        /// <summary>
        /// A ushort holds 0 to 65535, so a larger number can only be assigned through an explicit
        /// cast, which wraps it: (ushort)65536 gives 0.
        /// </summary>
        [global::System.Configuration.UserScopedSetting]
        [global::System.Configuration.DefaultSettingValue("65")]
        public ushort A
        {
            get => (ushort)this["A"];
            set => this["A"] = value;
        }

        [global::System.Configuration.UserScopedSetting]
        [global::System.Configuration.DefaultSettingValue("83")]
        public ushort S
        {
            get => (ushort)this["S"];
            set => this["S"] = value;
        }

        [global::System.Configuration.UserScopedSetting]
        [global::System.Configuration.DefaultSettingValue("68")]
        public ushort D
        {
            get => (ushort)this["D"];
            set => this["D"] = value;
        }

        [global::System.Configuration.UserScopedSetting]
        [global::System.Configuration.DefaultSettingValue("70")]
        public ushort F
        {
            get => (ushort)this["F"];
            set => this["F"] = value;
        }

        [global::System.Configuration.UserScopedSetting]
        [global::System.Configuration.DefaultSettingValue("71")]
        public ushort G
        {
            get => (ushort)this["G"];
            set => this["G"] = value;
        }

        [global::System.Configuration.UserScopedSetting]
        [global::System.Configuration.DefaultSettingValue("90")]
        public ushort Z
        {
            get => (ushort)this["Z"];
            set => this["Z"] = value;
        }

        [global::System.Configuration.UserScopedSetting]
        [global::System.Configuration.DefaultSettingValue("88")]
        public ushort X
        {
            get => (ushort)this["X"];
            set => this["X"] = value;
        }

        [global::System.Configuration.UserScopedSetting]
        [global::System.Configuration.DefaultSettingValue("67")]
        public ushort C
        {
            get => (ushort)this["C"];
            set => this["C"] = value;
        }

        [global::System.Configuration.UserScopedSetting]
        [global::System.Configuration.DefaultSettingValue("86")]
        public ushort V
        {
            get => (ushort)this["V"];
            set => this["V"] = value;
        }

        /// <summary>
        /// one to four keep lower-case spelled-out names, and their indexer keys use the same
        /// spelling, so the stored entries are named one, two, three and four as well.
        /// </summary>
        [global::System.Configuration.UserScopedSetting]
        [global::System.Configuration.DefaultSettingValue("49")]
        public ushort one
        {
            get => (ushort)this["one"];
            set => this["one"] = value;
        }

        [global::System.Configuration.UserScopedSetting]
        [global::System.Configuration.DefaultSettingValue("50")]
        public ushort two
        {
            get => (ushort)this["two"];
            set => this["two"] = value;
        }

        [global::System.Configuration.UserScopedSetting]
        [global::System.Configuration.DefaultSettingValue("51")]
        public ushort three
        {
            get => (ushort)this["three"];
            set => this["three"] = value;
        }

        [global::System.Configuration.UserScopedSetting]
        [global::System.Configuration.DefaultSettingValue("52")]
        public ushort four
        {
            get => (ushort)this["four"];
            set => this["four"] = value;
        }

        /// <summary>
        /// This is the last of the ushort settings; from speed on, the settings are doubles, ints,
        /// bools, colours and strings.
        /// </summary>
        [global::System.Configuration.UserScopedSetting]
        [global::System.Configuration.DefaultSettingValue("32")]
        public ushort Space
        {
            get => (ushort)this["Space"];
            set => this["Space"] = value;
        }

        /// <summary>
        /// Double defaults are converted with the invariant culture, so "0.25" reads as a quarter
        /// even where the user's locale writes decimals with a comma.
        /// </summary>
        [global::System.Configuration.UserScopedSetting]
        [global::System.Configuration.DefaultSettingValue("0.25")]
        public double speed
        {
            get => (double)this["speed"];
            set => this["speed"] = value;
        }

        /// <summary>
        /// Both offsets start negative, and Bottom_Offset starts further below zero: -0.6096 minus
        /// -0.4572 leaves it 0.1524 lower than Top_Offset.
        /// </summary>
        [global::System.Configuration.UserScopedSetting]
        [global::System.Configuration.DefaultSettingValue("-0.4572")]
        public double Top_Offset
        {
            get => (double)this["Top_Offset"];
            set => this["Top_Offset"] = value;
        }

        [global::System.Configuration.UserScopedSetting]
        [global::System.Configuration.DefaultSettingValue("-0.6096")]
        public double Bottom_Offset
        {
            get => (double)this["Bottom_Offset"];
            set => this["Bottom_Offset"] = value;
        }

        /// <summary>
        /// Starts at 1. This class puts no lower or upper bound on it, so zero or a negative number
        /// is stored as given.
        /// </summary>
        [global::System.Configuration.UserScopedSetting]
        [global::System.Configuration.DefaultSettingValue("1")]
        public double P_Distance
        {
            get => (double)this["P_Distance"];
            set => this["P_Distance"] = value;
        }

        /// <summary>
        /// The view direction is kept as three separate doubles rather than one vector setting. The
        /// default (1, 1, -1) has length √3, about 1.732, not 1. Each component is set on its own,
        /// so writing X alone leaves a vector that mixes the new X with the old Y and Z.
        /// </summary>
        [global::System.Configuration.UserScopedSetting]
        [global::System.Configuration.DefaultSettingValue("1")]
        public double View_DirectionX
        {
            get => (double)this["View_DirectionX"];
            set => this["View_DirectionX"] = value;
        }

        [global::System.Configuration.UserScopedSetting]
        [global::System.Configuration.DefaultSettingValue("1")]
        public double View_DirectionY
        {
            get => (double)this["View_DirectionY"];
            set => this["View_DirectionY"] = value;
        }

        [global::System.Configuration.UserScopedSetting]
        [global::System.Configuration.DefaultSettingValue("-1")]
        public double View_DirectionZ
        {
            get => (double)this["View_DirectionZ"];
            set => this["View_DirectionZ"] = value;
        }

        /// <summary>
        /// The up vector defaults to (0, 0, 1), a unit vector along +Z, stored component by
        /// component like the direction.
        /// </summary>
        [global::System.Configuration.UserScopedSetting]
        [global::System.Configuration.DefaultSettingValue("0")]
        public double View_UpX
        {
            get => (double)this["View_UpX"];
            set => this["View_UpX"] = value;
        }

        [global::System.Configuration.UserScopedSetting]
        [global::System.Configuration.DefaultSettingValue("0")]
        public double View_UpY
        {
            get => (double)this["View_UpY"];
            set => this["View_UpY"] = value;
        }

        [global::System.Configuration.UserScopedSetting]
        [global::System.Configuration.DefaultSettingValue("1")]
        public double View_UpZ
        {
            get => (double)this["View_UpZ"];
            set => this["View_UpZ"] = value;
        }

        /// <summary>
        /// Starts at 0 and, like the vector components, is stored without any range check.
        /// </summary>
        [global::System.Configuration.UserScopedSetting]
        [global::System.Configuration.DefaultSettingValue("0")]
        public double View_Rotation
        {
            get => (double)this["View_Rotation"];
            set => this["View_Rotation"] = value;
        }

        /// <summary>
        /// Of the three transparency values, only the third starts above zero, at 0.8; the first
        /// two start at 0.
        /// </summary>
        [global::System.Configuration.UserScopedSetting]
        [global::System.Configuration.DefaultSettingValue("0")]
        public double Transparency1
        {
            get => (double)this["Transparency1"];
            set => this["Transparency1"] = value;
        }

        [global::System.Configuration.UserScopedSetting]
        [global::System.Configuration.DefaultSettingValue("0")]
        public double Transparency2
        {
            get => (double)this["Transparency2"];
            set => this["Transparency2"] = value;
        }

        [global::System.Configuration.UserScopedSetting]
        [global::System.Configuration.DefaultSettingValue("0.8")]
        public double Transparency3
        {
            get => (double)this["Transparency3"];
            set => this["Transparency3"] = value;
        }

        /// <summary>
        /// The int settings from here to Group_Units all start at 0.
        /// </summary>
        [global::System.Configuration.UserScopedSetting]
        [global::System.Configuration.DefaultSettingValue("0")]
        public int ClashView
        {
            get => (int)this["ClashView"];
            set => this["ClashView"] = value;
        }

        /// <summary>
        /// These two ints and Group_Units are named as indexes, but this class does not bound them,
        /// so a negative or large value is stored unchanged.
        /// </summary>
        [global::System.Configuration.UserScopedSetting]
        [global::System.Configuration.DefaultSettingValue("0")]
        public int CameraDir_Index
        {
            get => (int)this["CameraDir_Index"];
            set => this["CameraDir_Index"] = value;
        }

        [global::System.Configuration.UserScopedSetting]
        [global::System.Configuration.DefaultSettingValue("0")]
        public int Units_Index
        {
            get => (int)this["Units_Index"];
            set => this["Units_Index"] = value;
        }

        /// <summary>
        /// Read as GroupingMode, 0 is None, 1 Level, 2 GridIntersection and 3 Proximity. With both
        /// defaults at 0, GroupClashes skips the second split, and the None key puts every result
        /// under "Clashes". Starting from an existing count of 0, that gives the single group
        /// "Clashes [1]".
        /// </summary>
        [global::System.Configuration.UserScopedSetting]
        [global::System.Configuration.DefaultSettingValue("0")]
        public int GroupBy
        {
            get => (int)this["GroupBy"];
            set => this["GroupBy"] = value;
        }

        /// <summary>
        /// When both modes are set, each name joins the two keys: GroupBy 1 with GroupThen 2 gives
        /// names of the form "level / grid [n]".
        /// </summary>
        [global::System.Configuration.UserScopedSetting]
        [global::System.Configuration.DefaultSettingValue("0")]
        public int GroupThen
        {
            get => (int)this["GroupThen"];
            set => this["GroupThen"] = value;
        }

        [global::System.Configuration.UserScopedSetting]
        [global::System.Configuration.DefaultSettingValue("0")]
        public int Group_Units
        {
            get => (int)this["Group_Units"];
            set => this["Group_Units"] = value;
        }

        /// <summary>
        /// Bool defaults are the text False or True. Of the fourteen bool settings, only
        /// Item1_Highlight, Item2_Highlight and Issue_ShowPins start as true.
        /// </summary>
        [global::System.Configuration.UserScopedSetting]
        [global::System.Configuration.DefaultSettingValue("False")]
        public bool LockSection
        {
            get => (bool)this["LockSection"];
            set => this["LockSection"] = value;
        }

        [global::System.Configuration.UserScopedSetting]
        [global::System.Configuration.DefaultSettingValue("False")]
        public bool Viewpoint
        {
            get => (bool)this["Viewpoint"];
            set => this["Viewpoint"] = value;
        }

        [global::System.Configuration.UserScopedSetting]
        [global::System.Configuration.DefaultSettingValue("False")]
        public bool Dim_Hide
        {
            get => (bool)this["Dim_Hide"];
            set => this["Dim_Hide"] = value;
        }

        [global::System.Configuration.UserScopedSetting]
        [global::System.Configuration.DefaultSettingValue("False")]
        public bool Clash_Hide
        {
            get => (bool)this["Clash_Hide"];
            set => this["Clash_Hide"] = value;
        }

        [global::System.Configuration.UserScopedSetting]
        [global::System.Configuration.DefaultSettingValue("True")]
        public bool Item1_Highlight
        {
            get => (bool)this["Item1_Highlight"];
            set => this["Item1_Highlight"] = value;
        }

        [global::System.Configuration.UserScopedSetting]
        [global::System.Configuration.DefaultSettingValue("True")]
        public bool Item2_Highlight
        {
            get => (bool)this["Item2_Highlight"];
            set => this["Item2_Highlight"] = value;
        }

        [global::System.Configuration.UserScopedSetting]
        [global::System.Configuration.DefaultSettingValue("False")]
        public bool Clashes_Highlight
        {
            get => (bool)this["Clashes_Highlight"];
            set => this["Clashes_Highlight"] = value;
        }

        [global::System.Configuration.UserScopedSetting]
        [global::System.Configuration.DefaultSettingValue("False")]
        public bool Transparent_Dimming
        {
            get => (bool)this["Transparent_Dimming"];
            set => this["Transparent_Dimming"] = value;
        }

        [global::System.Configuration.UserScopedSetting]
        [global::System.Configuration.DefaultSettingValue("False")]
        public bool Issue_ClashView
        {
            get => (bool)this["Issue_ClashView"];
            set => this["Issue_ClashView"] = value;
        }

        [global::System.Configuration.UserScopedSetting]
        [global::System.Configuration.DefaultSettingValue("True")]
        public bool Issue_ShowPins
        {
            get => (bool)this["Issue_ShowPins"];
            set => this["Issue_ShowPins"] = value;
        }

        [global::System.Configuration.UserScopedSetting]
        [global::System.Configuration.DefaultSettingValue("False")]
        public bool AssignZones
        {
            get => (bool)this["AssignZones"];
            set => this["AssignZones"] = value;
        }

        /// <summary>
        /// This bool and the GroupingFunctions.GroupClashes method share only a name; reading or
        /// setting the property here calls nothing.
        /// </summary>
        [global::System.Configuration.UserScopedSetting]
        [global::System.Configuration.DefaultSettingValue("False")]
        public bool GroupClashes
        {
            get => (bool)this["GroupClashes"];
            set => this["GroupClashes"] = value;
        }

        [global::System.Configuration.UserScopedSetting]
        [global::System.Configuration.DefaultSettingValue("False")]
        public bool ExistingGroups
        {
            get => (bool)this["ExistingGroups"];
            set => this["ExistingGroups"] = value;
        }

        [global::System.Configuration.UserScopedSetting]
        [global::System.Configuration.DefaultSettingValue("False")]
        public bool PerformanceDiagnosticsEnabled
        {
            get => (bool)this["PerformanceDiagnosticsEnabled"];
            set => this["PerformanceDiagnosticsEnabled"] = value;
        }

        /// <summary>
        /// Colour defaults are colour names that the System.Drawing.Color type converter turns into
        /// colour values when the default is first read.
        /// </summary>
        [global::System.Configuration.UserScopedSetting]
        [global::System.Configuration.DefaultSettingValue("Red")]
        public System.Drawing.Color Color1
        {
            get => (System.Drawing.Color)this["Color1"];
            set => this["Color1"] = value;
        }

        [global::System.Configuration.UserScopedSetting]
        [global::System.Configuration.DefaultSettingValue("Lime")]
        public System.Drawing.Color Color2
        {
            get => (System.Drawing.Color)this["Color2"];
            set => this["Color2"] = value;
        }

        [global::System.Configuration.UserScopedSetting]
        [global::System.Configuration.DefaultSettingValue("Gray")]
        public System.Drawing.Color Color3
        {
            get => (System.Drawing.Color)this["Color3"];
            set => this["Color3"] = value;
        }

        /// <summary>
        /// From here through OutputPath, all thirteen string settings start as empty text rather
        /// than null. The class stores whatever text a caller assigns and does not check its
        /// format.
        /// </summary>
        [global::System.Configuration.UserScopedSetting]
        [global::System.Configuration.DefaultSettingValue("")]
        public string ClashPaneFloatingSize
        {
            get => (string)this["ClashPaneFloatingSize"];
            set => this["ClashPaneFloatingSize"] = value;
        }

        [global::System.Configuration.UserScopedSetting]
        [global::System.Configuration.DefaultSettingValue("")]
        public string DistancePreferencesUnits
        {
            get => (string)this["DistancePreferencesUnits"];
            set => this["DistancePreferencesUnits"] = value;
        }

        [global::System.Configuration.UserScopedSetting]
        [global::System.Configuration.DefaultSettingValue("")]
        public string AccAssigneeFallbacks
        {
            get => (string)this["AccAssigneeFallbacks"];
            set => this["AccAssigneeFallbacks"] = value;
        }

        [global::System.Configuration.UserScopedSetting]
        [global::System.Configuration.DefaultSettingValue("")]
        public string AccMemberAliases
        {
            get => (string)this["AccMemberAliases"];
            set => this["AccMemberAliases"] = value;
        }

        [global::System.Configuration.UserScopedSetting]
        [global::System.Configuration.DefaultSettingValue("")]
        public string SyncIssuesPreferences
        {
            get => (string)this["SyncIssuesPreferences"];
            set => this["SyncIssuesPreferences"] = value;
        }

        [global::System.Configuration.UserScopedSetting]
        [global::System.Configuration.DefaultSettingValue("")]
        public string IssuePinTransforms
        {
            get => (string)this["IssuePinTransforms"];
            set => this["IssuePinTransforms"] = value;
        }

        [global::System.Configuration.UserScopedSetting]
        [global::System.Configuration.DefaultSettingValue("")]
        public string IssuePinOffsets
        {
            get => (string)this["IssuePinOffsets"];
            set => this["IssuePinOffsets"] = value;
        }

        [global::System.Configuration.UserScopedSetting]
        [global::System.Configuration.DefaultSettingValue("")]
        public string IssueFilters
        {
            get => (string)this["IssueFilters"];
            set => this["IssueFilters"] = value;
        }

        [global::System.Configuration.UserScopedSetting]
        [global::System.Configuration.DefaultSettingValue("")]
        public string IssueViewpointPreferences
        {
            get => (string)this["IssueViewpointPreferences"];
            set => this["IssueViewpointPreferences"] = value;
        }

        [global::System.Configuration.UserScopedSetting]
        [global::System.Configuration.DefaultSettingValue("")]
        public string SharedViewPreferences
        {
            get => (string)this["SharedViewPreferences"];
            set => this["SharedViewPreferences"] = value;
        }

        [global::System.Configuration.UserScopedSetting]
        [global::System.Configuration.DefaultSettingValue("")]
        public string ViewpointExportPreferences
        {
            get => (string)this["ViewpointExportPreferences"];
            set => this["ViewpointExportPreferences"] = value;
        }

        [global::System.Configuration.UserScopedSetting]
        [global::System.Configuration.DefaultSettingValue("")]
        public string AutoClashNamingPreferences
        {
            get => (string)this["AutoClashNamingPreferences"];
            set => this["AutoClashNamingPreferences"] = value;
        }

        /// <summary>
        /// Kept as plain text; nothing in this class checks that it names an existing folder.
        /// </summary>
        [global::System.Configuration.UserScopedSetting]
        [global::System.Configuration.DefaultSettingValue("")]
        public string OutputPath
        {
            get => (string)this["OutputPath"];
            set => this["OutputPath"] = value;
        }

        /// <summary>
        /// Apart from ApsBaseUrl, this is the only string setting with non-empty default text.
        /// </summary>
        [global::System.Configuration.UserScopedSetting]
        [global::System.Configuration.DefaultSettingValue("Current")]
        public string ClashRenderMode
        {
            get => (string)this["ClashRenderMode"];
            set => this["ClashRenderMode"] = value;
        }

        /// <summary>Where the cloud service (sign-in, issues, documents) is reached.</summary>
        [global::System.Configuration.UserScopedSetting]
        [global::System.Configuration.DefaultSettingValue("https://developer.api.autodesk.com")]
        public string ApsBaseUrl
        {
            // ForgeAuth3Legged reads this on every request through its BaseUrl and trims any
            // trailing slash before appending its paths. A value stored with or without a final
            // slash therefore builds the same request address.
            get => (string)this["ApsBaseUrl"];
            set => this["ApsBaseUrl"] = value;
        }
    }
}
