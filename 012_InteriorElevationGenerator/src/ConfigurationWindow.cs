/*
 * Builds the first-step settings dialog for generating interior elevations. The constructor fills
 * combo boxes and fields from UserSettings, and the change handlers enable or disable dependent
 * controls. The Generate button validates every input, packs the values into a GeneratorOptions
 * object, writes them back to settings and closes the dialog with a true result. Combo choices are
 * stored and restored by their display text, so each entry is an Item<T> whose ToString is that
 * text. SaveInputs is a second, lenient save path handed to DialogAutoSave; it stores whatever is
 * currently valid without warning or blocking.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using SELTELOR.Tutorials;
using InteriorElevationGenerator.Infrastructure;

namespace InteriorElevationGenerator
{
    public partial class ConfigurationWindow : Window
    {
        /// <summary>
        /// Counts rooms in the chosen source and is called with null for the host model. When the
        /// delegate itself is null the count is taken as zero, which keeps Generate disabled.
        /// </summary>
        readonly Func<RevitLinkInstance, int> _countRooms;
        /// <summary>
        /// Settings store that is read while populating and written by both the Generate path and
        /// SaveInputs.
        /// </summary>
        readonly UserSettings _settings;
        /// <summary>
        /// Assigned only in BtnGenerate_Click after every validation passes, and exposed through
        /// Options.
        /// </summary>
        GeneratorOptions _options;
        /// <summary>
        /// Pairs each tag category with its checkbox and type combo, so loading, reading and saving
        /// loop over the rows instead of naming each control.
        /// </summary>
        List<TagRow> _tagRows;

        /// <summary>
        /// Order matters here. _countRooms is assigned before Populate selects a rooms source,
        /// which can trigger the room count. _tagRows is built before Populate loops over it. The
        /// Update*Panel calls run last so enabled states reflect the loaded values.
        /// </summary>
        public ConfigurationWindow(List<FamilySymbol> titleBlocks,
                                   List<View> viewTemplates,
                                   List<RevitLinkInstance> revitLinks,
                                   Dictionary<BuiltInCategory, List<FamilySymbol>> tagTypes,
                                   Func<RevitLinkInstance, int> countRooms,
                                   UserSettings settings,
                                   List<FamilySymbol> penetrationTagTypes = null)
        {
            _countRooms = countRooms;
            _settings = settings;
            InitializeComponent();
            TutorialHelp.Initialize(this, "Interior Elevations", "Step 1 of 2 · Drawing settings for MEP coordination");
            ImgLogo.Source = App.LoadImage("logo.png");

            _tagRows = new List<TagRow>
            {
                new TagRow { Category = BuiltInCategory.OST_DoorTags,      Check = ChkTagDoors,     Types = CmbTagDoors },
                new TagRow { Category = BuiltInCategory.OST_WindowTags,    Check = ChkTagWindows,   Types = CmbTagWindows },
                new TagRow { Category = BuiltInCategory.OST_CaseworkTags,  Check = ChkTagCasework,  Types = CmbTagCasework },
                new TagRow { Category = BuiltInCategory.OST_PlumbingFixtureTags, Check = ChkTagPlumbing, Types = CmbTagPlumbing }
            };

            Populate(titleBlocks, viewTemplates, revitLinks, tagTypes);
            // The first two entries have no FamilySymbol. Index 0 means the built-in tag
            // (UseSelteLorPenetrationTag) and index 1 means automatic selection. Both produce
            // InvalidElementId for PenetrationTagTypeId, so these two entries must stay in this
            // order at the top.
            CmbPenetrationTagType.Items.Add(new Item<FamilySymbol>(null, "EZ VDC · ID + opening size (built-in)"));
            CmbPenetrationTagType.Items.Add(new Item<FamilySymbol>(null, "Auto · category + loaded tag"));
            // With no dedicated penetration list, every tag type across all categories is offered.
            IEnumerable<FamilySymbol> availableTagTypes = penetrationTagTypes
                ?? tagTypes.Values.SelectMany(types => types);
            // Removes repeated types by ElementId, keeping the first, then sorts by family and
            // type name; these entries follow the two fixed ones.
            foreach (FamilySymbol type in availableTagTypes
                .GroupBy(type => type.Id)
                .Select(group => group.First())
                .OrderBy(type => type.FamilyName)
                .ThenBy(type => type.Name))
                CmbPenetrationTagType.Items.Add(new Item<FamilySymbol>(
                    type, type.FamilyName + " : " + type.Name));
            // A saved name that no longer matches any entry leaves index 0, the built-in tag,
            // selected.
            SelectByText(CmbPenetrationTagType, _settings.Get("PenetrationTagType", ""));
            ChkTagEzPenetrations.IsChecked = _settings.GetBool("TagEzPenetrations", true);
            ChkIncludePenetrationSize.IsChecked = _settings.GetBool("IncludePenetrationSize", true);
            // Clamp keeps a saved index inside the allowed range, so a stored 5 becomes 2 here.
            CmbPenetrationHorizontalDatum.SelectedIndex = Clamp(
                _settings.GetInt("PenetrationHorizontalDatum", 0), 0, 2);
            ChkDimensionPenetrationBottom.IsChecked = _settings.GetBool(
                "DimensionPenetrationBottom", false);
            CmbPenetrationFloorDatum.SelectedIndex = Clamp(
                _settings.GetInt("PenetrationFloorDatum", 0), 0, 1);
            ChkReflowSheets.IsChecked = _settings.GetBool("ReflowSheets", false);
            ChkFitPlanToSheet.IsChecked = _settings.GetBool("FitPlanToSheet", true);
            // Syncs enabled states once all values are loaded. UpdateSheetPanel runs again because
            // its call inside Populate came before CmbExisting's saved index was applied, and the
            // reflow checkbox depends on that index.
            UpdatePenetrationTagPanel();
            UpdatePenetrationDimensionPanel();
            UpdateSheetPanel();

            // SaveInputs is the save callback; its failures are logged as warnings rather than
            // raised.
            SELTELOR.Persistence.DialogAutoSave.Attach(this, SaveInputs,
                null, ex => Infrastructure.Log.Warn("Settings autosave failed.", ex));
        }

        public GeneratorOptions Options { get { return _options; } }

        /// <summary>
        /// Fills the non-penetration controls from the passed lists and saved settings. Combos that
        /// allow "none" get a null-valued first entry, so SelectByText's fallback to index 0 means
        /// host model or no template.
        /// </summary>
        void Populate(List<FamilySymbol> titleBlocks, List<View> templates,
                      List<RevitLinkInstance> links,
                      Dictionary<BuiltInCategory, List<FamilySymbol>> tagTypes)
        {
            // A null link stands for the host document and is passed as null to the room counter.
            CmbRoomsSource.Items.Add(new Item<RevitLinkInstance>(null, "Host model (current file)"));
            foreach (RevitLinkInstance link in links)
                CmbRoomsSource.Items.Add(new Item<RevitLinkInstance>(link, link.Name));
            SelectByText(CmbRoomsSource, _settings.Get("Source", ""));

            // No placeholder is added here, so with no title blocks the combo has no selection and
            // Generate refuses to place sheets.
            foreach (FamilySymbol tb in titleBlocks)
                CmbTitleBlock.Items.Add(new Item<FamilySymbol>(tb, tb.FamilyName + " : " + tb.Name));
            SelectByText(CmbTitleBlock, _settings.Get("TitleBlock", ""));

            // Elevation and section templates are offered for the elevations,
            // floor plan templates for the plan.
            FillTemplates(CmbElevTemplate, templates.Where(v => v.ViewType == ViewType.Elevation || v.ViewType == ViewType.Section), "ElevationTemplate");
            FillTemplates(CmbPlanTemplate, templates.Where(v => v.ViewType == ViewType.FloorPlan), "PlanTemplate");

            TxtMinWall.Text = Format(_settings.GetDouble("MinWallFt", 0));
            // Saved under VerticalExtent2; a missing value selects index 1.
            CmbVerticalExtent.SelectedIndex = Clamp(_settings.GetInt("VerticalExtent2", 1), 0, 2);
            ChkSkipBlankWalls.IsChecked = _settings.GetBool("SkipBlankWalls", false);

            // Independent elevation offsets replace the former single saved
            // crop value. Initialize a missing value from the legacy key so an
            // existing installation keeps its prior elevation crop plus the new
            // far-clip offset.
            double legacyElevationCrop = _settings.GetDouble("ElevCropFt", 0.0);
            // Each side, top and bottom offset falls back to ElevCropFt when its own key is
            // absent, and ElevCropFt itself falls back to 0. The far-clip offset has its own
            // default of 1 ft.
            TxtOffsetSide.Text = Format(_settings.GetDouble("OffsetSideFt", legacyElevationCrop));
            TxtOffsetTop.Text = Format(_settings.GetDouble("OffsetTopFt", legacyElevationCrop));
            TxtOffsetBottom.Text = Format(_settings.GetDouble("OffsetBottomFt", legacyElevationCrop));
            TxtOffsetFar.Text = Format(_settings.GetDouble("OffsetFarFt", 1.0));
            TxtPlanCropOffset.Text = Format(_settings.GetDouble("PlanCropFt", 1.0));
            // Shown as entered; it is wrapped into 0 to 360 only when Generate builds the options.
            TxtNorthAngle.Text = Format(_settings.GetDouble("NorthAngle", 0.0));
            // Both scales fall back to denominator 48 when nothing is saved.
            FillScales(CmbElevScale, _settings.GetInt("ElevScale", 48));
            FillScales(CmbPlanScale, _settings.GetInt("PlanScale", 48));

            ChkCreateSheets.IsChecked = _settings.GetBool("CreateSheets", true);
            CmbSheetLayout.SelectedIndex = Clamp(_settings.GetInt("SheetLayout", 0), 0, 1);
            TxtTitleStrip.Text = Format(_settings.GetDouble("TitleStripIn", 4.0));
            ChkCreateSheetSet.IsChecked = _settings.GetBool("SheetSet", false);
            UpdateSheetPanel();

            ChkDimensions.IsChecked = _settings.GetBool("Dimensions", true);

            // A row with no loaded types is disabled, unchecked and shows a placeholder. Otherwise
            // the saved type is selected, and the checkbox defaults to on for door and window tags
            // only.
            foreach (TagRow row in _tagRows)
            {
                List<FamilySymbol> types;
                if (!tagTypes.TryGetValue(row.Category, out types)) types = new List<FamilySymbol>();
                foreach (FamilySymbol tt in types)
                    row.Types.Items.Add(new Item<FamilySymbol>(tt, tt.FamilyName + " : " + tt.Name));
                if (types.Count == 0)
                {
                    row.Check.IsChecked = false;
                    row.Check.IsEnabled = row.Types.IsEnabled = false;
                    // This placeholder is a string, not an Item<FamilySymbol>, so the Generate
                    // path's cast yields null and records no tag type for this category.
                    row.Types.Items.Add("No tag loaded");
                    row.Types.SelectedIndex = 0;
                }
                else
                {
                    SelectByText(row.Types, _settings.Get("TagType_" + row.Category.ToString(), ""));
                    row.Check.IsChecked = _settings.GetBool("Tag_" + row.Category.ToString(),
                        row.Category == BuiltInCategory.OST_DoorTags ||
                        row.Category == BuiltInCategory.OST_WindowTags);
                }
            }

            // The same token list appears again in CheckPattern's warning text.
            TxtNamingHelp.Text = "Tokens: {Number} {Name} {Level} {Letter} {Dir} {P:Any Room Parameter}. Continuation sheets and per-view sheets add their own suffix.";
            // These defaults match the ones restored by BtnResetNames_Click.
            TxtElevName.Text = _settings.Get("NameElevation", "{Number} - Interior Elevation {Letter} ({Dir})");
            TxtPlanName.Text = _settings.Get("NamePlan", "{Number} - Floor Plan");
            TxtSheetNumber.Text = _settings.Get("NameSheetNumber", "{Number}");
            TxtSheetName.Text = _settings.Get("NameSheet", "{Name} - Interior Elevations");
            // Index 1 of this combo is the value that enables sheet reflow in UpdateSheetPanel and
            // BtnGenerate_Click.
            CmbExisting.SelectedIndex = Clamp(_settings.GetInt("ExistingRooms", 1), 0, 2);
        }

        /// <summary>
        /// ViewScaleChoices builds the list from the saved denominator, and Normalize gives the
        /// value selected in that list.
        /// </summary>
        static void FillScales(ComboBox combo, int savedDenominator)
        {
            combo.ItemsSource = ViewScaleChoices.Create(savedDenominator);
            combo.SelectedValue = ViewScaleChoices.Normalize(savedDenominator);
        }

        /// <summary>
        /// Reads the denominator of the selected ViewScaleChoice. No selection gives 0, which fails
        /// the inclusive 1 to 24000 range and raises a warning on this combo.
        /// </summary>
        bool TryReadScale(ComboBox combo, string label, out int denominator)
        {
            denominator = (combo.SelectedItem as ViewScaleChoice)?.Denominator ?? 0;
            if (denominator >= 1
                && denominator <= 24000) return true;
            Warn("Choose an option for " + label.ToLowerInvariant() + ".", combo);
            return false;
        }

        /// <summary>
        /// Puts a null "&lt;No template&gt;" entry first, then the templates sorted by name, and
        /// restores the saved one by name. An unmatched or empty saved name leaves no template
        /// selected.
        /// </summary>
        void FillTemplates(ComboBox combo, IEnumerable<View> templates, string settingKey)
        {
            combo.Items.Add(new Item<View>(null, "<No template>"));
            foreach (View tpl in templates.OrderBy(v => v.Name))
                combo.Items.Add(new Item<View>(tpl, tpl.Name));
            SelectByText(combo, _settings.Get(settingKey, ""));
        }

        /// <summary>
        /// Selects the first entry whose display text equals text exactly (case-sensitive), else
        /// index 0. Setting index 0 first makes empty or stale saved values fall back to the first
        /// entry. When display texts repeat, the first match wins.
        /// </summary>
        static void SelectByText(ComboBox combo, string text)
        {
            combo.SelectedIndex = 0;
            if (string.IsNullOrEmpty(text)) return;
            for (int i = 0; i < combo.Items.Count; i++)
                if (combo.Items[i].ToString() == text) { combo.SelectedIndex = i; return; }
        }

        /// <summary>
        /// Shows the link hint only for a linked source, and enables Generate only when the source
        /// has at least one enclosed room. For example, a source with 0 rooms disables Generate and
        /// shows the empty message.
        /// </summary>
        void CmbRoomsSource_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            Item<RevitLinkInstance> selected = CmbRoomsSource.SelectedItem as Item<RevitLinkInstance>;
            RevitLinkInstance link = selected != null ? selected.Value : null;
            TxtLinkHint.Visibility = link != null ? Visibility.Visible : Visibility.Collapsed;
            int count = _countRooms != null ? _countRooms(link) : 0;
            TxtRoomInfo.Text = count == 0
                ? "No placed, enclosed rooms found in this source."
                : count + " enclosed rooms";
            BtnGenerate.IsEnabled = count > 0;
        }

        void ChkCreateSheets_Changed(object sender, System.Windows.RoutedEventArgs e) { UpdateSheetPanel(); }
        void CmbExisting_SelectionChanged(object sender, SelectionChangedEventArgs e) { UpdateSheetPanel(); }
        void ChkTagEzPenetrations_Changed(object sender, System.Windows.RoutedEventArgs e)
        { UpdatePenetrationTagPanel(); }
        void CmbPenetrationTagType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        { UpdatePenetrationTagPanel(); }

        /// <summary>
        /// The null checks let this run while the window is still being built, when handlers can
        /// fire before later controls are assigned. The size checkbox is enabled only when
        /// penetration tagging is on and an entry other than the built-in tag (index 0) is
        /// selected.
        /// </summary>
        void UpdatePenetrationTagPanel()
        {
            if (CmbPenetrationTagType != null)
            {
                CmbPenetrationTagType.IsEnabled = ChkTagEzPenetrations.IsChecked == true;
            }
            if (ChkIncludePenetrationSize != null)
            {
                ChkIncludePenetrationSize.IsEnabled =
                    ChkTagEzPenetrations.IsChecked == true
                    && CmbPenetrationTagType != null
                    && CmbPenetrationTagType.SelectedIndex > 0;
            }
        }
        void ChkDimensionPenetrationBottom_Changed(object sender, System.Windows.RoutedEventArgs e)
        { UpdatePenetrationDimensionPanel(); }

        /// <summary>
        /// Has the same null guard as above; the floor datum is only editable when the bottom
        /// dimension is requested.
        /// </summary>
        void UpdatePenetrationDimensionPanel()
        {
            if (CmbPenetrationFloorDatum != null)
            {
                CmbPenetrationFloorDatum.IsEnabled =
                    ChkDimensionPenetrationBottom.IsChecked == true;
            }
        }

        /// <summary>
        /// Restores the default patterns that Populate uses when no setting exists; they are stored
        /// only when Generate or the autosave next writes settings.
        /// </summary>
        void BtnResetNames_Click(object sender, RoutedEventArgs e)
        {
            TxtElevName.Text = "{Number} - Interior Elevation {Letter} ({Dir})";
            TxtPlanName.Text = "{Number} - Floor Plan";
            TxtSheetNumber.Text = "{Number}";
            TxtSheetName.Text = "{Name} - Interior Elevations";
        }

        /// <summary>
        /// Sheet-related controls follow the sheet checkbox. Reflow also needs CmbExisting at index
        /// 1, the same condition ReflowGeneratedSheets uses. The null checks cover calls made
        /// before all controls exist.
        /// </summary>
        void UpdateSheetPanel()
        {
            bool place = ChkCreateSheets.IsChecked == true;
            if (PanelSheets != null) PanelSheets.IsEnabled = place;
            if (TxtTitleStrip != null) TxtTitleStrip.IsEnabled = place;
            if (ChkCreateSheetSet != null) ChkCreateSheetSet.IsEnabled = place;
            if (ChkFitPlanToSheet != null) ChkFitPlanToSheet.IsEnabled = place;
            if (ChkReflowSheets != null) ChkReflowSheets.IsEnabled = place && CmbExisting != null && CmbExisting.SelectedIndex == 1;
        }

        /// <summary>
        /// Validates inputs in a fixed order and returns at the first failure, which leaves the
        /// dialog open and settings unchanged. On success it builds the options, saves settings and
        /// closes with a true result.
        /// </summary>
        void BtnGenerate_Click(object sender, RoutedEventArgs e)
        {
            bool createSheets = ChkCreateSheets.IsChecked == true;
            // Without title blocks the combo has no selection, so this blocks generation unless
            // sheet placement is cleared.
            if (createSheets && CmbTitleBlock.SelectedItem == null)
            {
                Warn("Select a title block, or clear \"Place views on sheets\".", CmbTitleBlock);
                return;
            }

            double minWallFt;
            double offsetSideFt;
            double offsetTopFt;
            double offsetBottomFt;
            double offsetFarFt;
            double planCropFt;
            double northAngle;
            int elevDenominator;
            int planDenominator;
            double titleStripIn;

            if (!TryRead(TxtMinWall, 0, 1000, "Minimum wall length", out minWallFt)) return;
            if (!TryRead(TxtOffsetSide, 0, 100, "Side offset", out offsetSideFt)) return;
            if (!TryRead(TxtOffsetTop, 0, 100, "Top offset", out offsetTopFt)) return;
            if (!TryRead(TxtOffsetBottom, 0, 100, "Bottom offset", out offsetBottomFt)) return;
            // The far offset must be at least 0.1 ft, while the other offsets may be 0.
            if (!TryRead(TxtOffsetFar, 0.1, 100, "Beyond wall offset", out offsetFarFt)) return;
            if (!TryRead(TxtPlanCropOffset, 0, 100, "Plan crop offset", out planCropFt)) return;
            if (!TryRead(TxtNorthAngle, -360, 360, "North angle", out northAngle)) return;
            if (!TryReadScale(CmbElevScale, "Elevation scale", out elevDenominator)) return;
            if (!TryReadScale(CmbPlanScale, "Plan scale", out planDenominator)) return;
            if (!TryRead(TxtTitleStrip, 0, 20, "Title block info strip", out titleStripIn)) return;

            // Only the elevation pattern must contain {Letter}; the sheet patterns are checked
            // only when sheets are created.
            if (!CheckPattern(TxtElevName, "Elevation view name", true)) return;
            if (!CheckPattern(TxtPlanName, "Floor plan view name", false)) return;
            if (createSheets && !CheckPattern(TxtSheetNumber, "Sheet number", false)) return;
            if (createSheets && !CheckPattern(TxtSheetName, "Sheet name", false)) return;

            // Only checked rows holding a real type contribute; placeholder rows cast to null and
            // are skipped.
            Dictionary<BuiltInCategory, ElementId> tagTypes = new Dictionary<BuiltInCategory, ElementId>();
            foreach (TagRow row in _tagRows)
            {
                if (row.Check.IsChecked != true) continue;
                Item<FamilySymbol> symbol = row.Types.SelectedItem as Item<FamilySymbol>;
                if (symbol != null) tagTypes[row.Category] = symbol.Value.Id;
            }

            Item<RevitLinkInstance> source = CmbRoomsSource.SelectedItem as Item<RevitLinkInstance>;
            Item<FamilySymbol> titleBlock = CmbTitleBlock.SelectedItem as Item<FamilySymbol>;
            Item<View> templateSel = CmbElevTemplate.SelectedItem as Item<View>;
            Item<View> planTplSel = CmbPlanTemplate.SelectedItem as Item<View>;

            // Combo indexes are cast directly to enums, so item order must match enum order, and
            // Math.Max(0, ...) turns no selection (-1) into 0. TitleStripFeet converts inches, so
            // 4 in gives 0.333 ft. The north angle is wrapped into 0 to 360: -90 gives ((-90 %
            // 360) + 360) % 360 = 270, and 360 gives 0. The two fixed penetration entries hold
            // null, so PenetrationTagTypeId becomes InvalidElementId for them.
            _options = new GeneratorOptions
            {
                LinkedInstance = source != null ? source.Value : null,
                CreateSheets = createSheets,
                TitleBlockId = titleBlock != null && titleBlock.Value != null ? titleBlock.Value.Id : ElementId.InvalidElementId,
                PlanViewNamePattern = TxtPlanName.Text.Trim(),
                ElevationViewNamePattern = TxtElevName.Text.Trim(),
                SheetNumberPattern = TxtSheetNumber.Text.Trim(),
                SheetNamePattern = TxtSheetName.Text.Trim(),
                SheetLayout = (SheetLayoutMode)Math.Max(0, CmbSheetLayout.SelectedIndex),
                CreateSheetSet = ChkCreateSheetSet.IsChecked == true,
                TitleStripFeet = titleStripIn / 12.0,
                ElevationViewTemplateId = templateSel != null && templateSel.Value != null ? templateSel.Value.Id : ElementId.InvalidElementId,
                FloorPlanViewTemplateId = planTplSel != null && planTplSel.Value != null ? planTplSel.Value.Id : ElementId.InvalidElementId,
                ElevationScale = elevDenominator,
                PlanScale = planDenominator,
                FitPlanToSheet = ChkFitPlanToSheet.IsChecked == true,
                MinWallLengthFeet = minWallFt,
                SkipBlankWalls = ChkSkipBlankWalls.IsChecked == true,
                CreateDimensions = ChkDimensions.IsChecked == true,
                TagEzPenetrations = ChkTagEzPenetrations.IsChecked == true,
                UseSelteLorPenetrationTag = CmbPenetrationTagType.SelectedIndex == 0,
                IncludePenetrationSize = ChkIncludePenetrationSize.IsChecked == true,
                PenetrationHorizontalDatum = (PenetrationHorizontalDatum)Math.Max(
                    0, CmbPenetrationHorizontalDatum.SelectedIndex),
                PenetrationHorizontalTarget = PenetrationHorizontalTarget.Centerline,
                DimensionPenetrationBottom = ChkDimensionPenetrationBottom.IsChecked == true,
                PenetrationFloorDatum = (PenetrationFloorDatum)Math.Max(
                    0, CmbPenetrationFloorDatum.SelectedIndex),
                PenetrationTagTypeId = (CmbPenetrationTagType.SelectedItem as Item<FamilySymbol>)?.Value?.Id
                    ?? ElementId.InvalidElementId,
                ReflowGeneratedSheets = createSheets && ChkReflowSheets.IsChecked == true && CmbExisting.SelectedIndex == 1,
                TagTypes = tagTypes,
                VerticalExtent = (VerticalExtentMode)Math.Max(0, CmbVerticalExtent.SelectedIndex),
                ElevationSideOffsetFeet = offsetSideFt,
                ElevationTopOffsetFeet = offsetTopFt,
                ElevationBottomOffsetFeet = offsetBottomFt,
                FarClipBeyondWallFeet = offsetFarFt,
                PlanCropOffsetFeet = planCropFt,
                NorthAngleDegrees = ((northAngle % 360) + 360) % 360,
                ExistingRooms = (ExistingRoomMode)Math.Max(0, CmbExisting.SelectedIndex)
            };

            // Combo choices are saved by display text, the same text SelectByText matches on the
            // next opening. The numbers saved here are the validated values, and the patterns are
            // trimmed.
            _settings.Set("Source", source != null ? source.ToString() : null);
            _settings.Set("TitleBlock", titleBlock != null ? titleBlock.ToString() : null);
            _settings.Set("ElevationTemplate", templateSel?.ToString());
            _settings.Set("PlanTemplate", planTplSel?.ToString());
            _settings.Set("MinWallFt", minWallFt);
            _settings.Set("VerticalExtent2", CmbVerticalExtent.SelectedIndex);
            _settings.Set("SkipBlankWalls", _options.SkipBlankWalls);
            _settings.Set("Dimensions", _options.CreateDimensions);
            // Disabled rows, which have no tag types loaded, are skipped so their earlier saved
            // choices are kept.
            foreach (TagRow row in _tagRows.Where(r => r.Check.IsEnabled))
            {
                _settings.Set("Tag_" + row.Category.ToString(), row.Check.IsChecked == true);
                _settings.Set("TagType_" + row.Category.ToString(), row.Types.SelectedItem?.ToString());
            }
            _settings.Set("NameElevation", _options.ElevationViewNamePattern);
            _settings.Set("NamePlan", _options.PlanViewNamePattern);
            _settings.Set("NameSheetNumber", _options.SheetNumberPattern);
            _settings.Set("NameSheet", _options.SheetNamePattern);
            _settings.Set("ExistingRooms", CmbExisting.SelectedIndex);
            _settings.Set("OffsetSideFt", offsetSideFt);
            _settings.Set("OffsetTopFt", offsetTopFt);
            _settings.Set("OffsetBottomFt", offsetBottomFt);
            _settings.Set("OffsetFarFt", offsetFarFt);
            _settings.Set("PlanCropFt", planCropFt);
            _settings.Set("NorthAngle", northAngle);
            _settings.Set("ElevScale", _options.ElevationScale);
            _settings.Set("PlanScale", _options.PlanScale);
            _settings.Set("CreateSheets", createSheets);
            _settings.Set("SheetLayout", CmbSheetLayout.SelectedIndex);
            _settings.Set("TitleStripIn", titleStripIn);
            _settings.Set("SheetSet", _options.CreateSheetSet);
            _settings.Set("TagEzPenetrations", _options.TagEzPenetrations);
            SavePenetrationDimensionInputs();
            _settings.Set("PenetrationTagType", CmbPenetrationTagType.SelectedItem?.ToString());
            _settings.Set("ReflowSheets", ChkReflowSheets.IsChecked == true);
            _settings.Set("FitPlanToSheet", ChkFitPlanToSheet.IsChecked == true);
            // Settings are written before DialogResult is set, because setting it closes the
            // dialog.
            _settings.Save();

            DialogResult = true;
        }

        void BtnCancel_Click(object sender, RoutedEventArgs e) { DialogResult = false; }

        /// <summary>
        /// This path validates nothing and never warns, storing the current combo texts, checkbox
        /// states and untrimmed pattern text. Numbers that are unparsable or out of range are
        /// skipped, which keeps the previously stored value. The title block is saved only when one
        /// is selected.
        /// </summary>
        void SaveInputs()
        {
            _settings.Set("Source", CmbRoomsSource.SelectedItem?.ToString());
            if (CmbTitleBlock.SelectedItem != null) _settings.Set("TitleBlock", CmbTitleBlock.SelectedItem.ToString());
            _settings.Set("ElevationTemplate", CmbElevTemplate.SelectedItem?.ToString());
            _settings.Set("PlanTemplate", CmbPlanTemplate.SelectedItem?.ToString());
            SaveNumber("MinWallFt", TxtMinWall, 0, 1000);
            SaveNumber("OffsetSideFt", TxtOffsetSide, 0, 100);
            SaveNumber("OffsetTopFt", TxtOffsetTop, 0, 100);
            SaveNumber("OffsetBottomFt", TxtOffsetBottom, 0, 100);
            SaveNumber("OffsetFarFt", TxtOffsetFar, 0.1, 100);
            SaveNumber("PlanCropFt", TxtPlanCropOffset, 0, 100);
            SaveNumber("NorthAngle", TxtNorthAngle, -360, 360);

            // A scale is stored only when a ViewScaleChoice is selected.
            ViewScaleChoice elevationScale = CmbElevScale.SelectedItem as ViewScaleChoice;
            if (elevationScale != null) _settings.Set("ElevScale", elevationScale.Denominator);
            ViewScaleChoice planScale = CmbPlanScale.SelectedItem as ViewScaleChoice;
            if (planScale != null) _settings.Set("PlanScale", planScale.Denominator);

            SaveNumber("TitleStripIn", TxtTitleStrip, 0, 20);
            _settings.Set("VerticalExtent2", CmbVerticalExtent.SelectedIndex);
            _settings.Set("SkipBlankWalls", ChkSkipBlankWalls.IsChecked == true);
            _settings.Set("Dimensions", ChkDimensions.IsChecked == true);
            foreach (TagRow row in _tagRows.Where(r => r.Check.IsEnabled))
            {
                _settings.Set("Tag_" + row.Category.ToString(), row.Check.IsChecked == true);
                _settings.Set("TagType_" + row.Category.ToString(), row.Types.SelectedItem?.ToString());
            }
            _settings.Set("NameElevation", TxtElevName.Text);
            _settings.Set("NamePlan", TxtPlanName.Text);
            _settings.Set("NameSheetNumber", TxtSheetNumber.Text);
            _settings.Set("NameSheet", TxtSheetName.Text);
            _settings.Set("ExistingRooms", CmbExisting.SelectedIndex);
            _settings.Set("CreateSheets", ChkCreateSheets.IsChecked == true);
            _settings.Set("SheetLayout", CmbSheetLayout.SelectedIndex);
            _settings.Set("SheetSet", ChkCreateSheetSet.IsChecked == true);
            _settings.Set("TagEzPenetrations", ChkTagEzPenetrations.IsChecked == true);
            SavePenetrationDimensionInputs();
            _settings.Set("PenetrationTagType", CmbPenetrationTagType.SelectedItem?.ToString());
            _settings.Set("ReflowSheets", ChkReflowSheets.IsChecked == true);
            _settings.Set("FitPlanToSheet", ChkFitPlanToSheet.IsChecked == true);
            _settings.Save();
        }

        /// <summary>
        /// Parses with the current culture first, then the invariant culture, so "1.5" is still
        /// accepted in a comma-decimal culture. Values that are unparsable or outside min to max
        /// (inclusive) are not stored. With integer set, Math.Round rounds half to even, so 2.5 is
        /// stored as 2.
        /// </summary>
        void SaveNumber(string key, TextBox box, double min, double max, bool integer = false)
        {
            double value;
            if ((double.TryParse(box.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out value)
                || double.TryParse(box.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                && value >= min && value <= max)
            {
                if (integer) _settings.Set(key, (int)Math.Round(value));
                else _settings.Set(key, value);
            }
        }

        /// <summary>
        /// Shared by the Generate and autosave paths so both write the same penetration keys. The
        /// horizontal target is always stored as 0, while the options always use Centerline.
        /// </summary>
        void SavePenetrationDimensionInputs()
        {
            _settings.Set("IncludePenetrationSize",
                ChkIncludePenetrationSize.IsChecked == true);
            _settings.Set("PenetrationHorizontalDatum",
                CmbPenetrationHorizontalDatum.SelectedIndex);
            _settings.Set("PenetrationHorizontalTarget", 0);
            _settings.Set("DimensionPenetrationBottom",
                ChkDimensionPenetrationBottom.IsChecked == true);
            _settings.Set("PenetrationFloorDatum",
                CmbPenetrationFloorDatum.SelectedIndex);
        }

        /// <summary>
        /// Trims, then tries the current culture and then the invariant culture, with inclusive
        /// bounds. On failure it warns with the bounds in default number formatting and focuses the
        /// box; callers return at once, so the out value is not used.
        /// </summary>
        bool TryRead(TextBox box, double min, double max, string label, out double value)
        {
            string text = box.Text != null ? box.Text.Trim() : string.Empty;
            bool parsed = double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out value)
                          || double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
            if (parsed && value >= min && value <= max) return true;
            Warn(label + " must be a number between " + min + " and " + max + ".", box);
            return false;
        }

        /// <summary>
        /// Rejects empty text first, then any token that NamingPattern.UnknownTokens reports. When
        /// mustHaveLetter is set, it then rejects a pattern lacking {Letter} in any letter case,
        /// since every wall of a room would otherwise get the same name.
        /// </summary>
        bool CheckPattern(TextBox box, string label, bool mustHaveLetter)
        {
            string pattern = box.Text != null ? box.Text.Trim() : string.Empty;
            if (pattern.Length == 0) { Warn(label + " cannot be empty.", box); return false; }
            List<string> unknown = NamingPattern.UnknownTokens(pattern);
            if (unknown.Count > 0)
            {
                Warn(label + " has unknown token(s): " + string.Join(" ", unknown) + "\n\n" + "Tokens: {Number} {Name} {Level} {Letter} {Dir} {P:Any Room Parameter}", box);
                return false;
            }
            if (mustHaveLetter && pattern.IndexOf("{Letter}", StringComparison.OrdinalIgnoreCase) < 0)
            {
                Warn(label + " needs {Letter} so each wall of a room gets its own name.", box);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Walks up the logical tree from the offending control and expands AdvancedOptions if it
        /// is reached. The message box is modal, so the control is brought into view and focused
        /// only after the user dismisses it.
        /// </summary>
        void Warn(string message, Control focus)
        {
            // The invalid value may belong to the closed Advanced options group.
            // Reveal it before raising the prompt so the next click/focus lands on
            // a visible control instead of appearing to be unavailable.
            DependencyObject owner = focus;
            while (owner != null)
            {
                if (object.ReferenceEquals(owner, AdvancedOptions))
                {
                    AdvancedOptions.IsExpanded = true;
                    break;
                }
                owner = LogicalTreeHelper.GetParent(owner);
            }
            MessageBox.Show(this, message, "EZ Interior Elevations", MessageBoxButton.OK, MessageBoxImage.Warning);
            focus.BringIntoView(); focus.Focus();
        }

        /// <summary>
        /// Gives up to three decimals without trailing zeros in the current culture, so 4.0 becomes
        /// "4" and 1.23456 becomes "1.235". TryRead's first, current-culture parse reads this text
        /// back.
        /// </summary>
        static string Format(double v) { return v.ToString("0.###", CultureInfo.CurrentCulture); }
        /// <summary>
        /// Keeps a saved index in range: Clamp(5, 0, 2) = 2 and Clamp(-1, 0, 2) = 0.
        /// </summary>
        static int Clamp(int v, int min, int max) { return Math.Min(max, Math.Max(min, v)); }

        /// <summary>
        /// Binds one tag category to its checkbox and type combo.
        /// </summary>
        sealed class TagRow
        {
            public BuiltInCategory Category;
            public CheckBox Check;
            public ComboBox Types;
        }

        /// <summary>
        /// A combo entry that pairs a value, which is null for the fixed "none" and automatic
        /// entries, with its display text. ToString returns that text, which is both what the combo
        /// shows and the key saved in settings.
        /// </summary>
        sealed class Item<T> where T : class
        {
            readonly string _display;
            public T Value { get; private set; }
            public Item(T value, string display) { Value = value; _display = display; }
            public override string ToString() { return _display; }
        }
    }
}
