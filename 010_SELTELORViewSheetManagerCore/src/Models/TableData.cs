namespace SELTELOR.ViewSheetManager.Core.Models;
