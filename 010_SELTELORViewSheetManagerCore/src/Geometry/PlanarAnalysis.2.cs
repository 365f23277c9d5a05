namespace SELTELOR.ViewSheetManager.Core.Geometry;
