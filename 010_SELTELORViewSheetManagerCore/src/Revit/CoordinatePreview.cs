namespace SELTELOR.ViewSheetManager.Core.Revit;
