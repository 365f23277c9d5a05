/*
 * Enum of wizard steps, declared in order from Scan to Report.
 */
using SELTELOR.ViewSheetManager.Core.Models;
using SELTELOR.ViewSheetManager.Core.Planning;
using SELTELOR.ViewSheetManager.Core.Services;

namespace SELTELOR.ViewSheetManager.Core.ViewModels;

public enum WizardStep { Scan, Configure, Preview, Report }
