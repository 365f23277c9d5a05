namespace SELTELOR.ViewSheetManager.Core.Models;

public enum ParameterOrigin { BuiltIn, Shared, Project, Family }

[System.Flags]
public enum ParameterScope { None = 0, Instance = 1, Type = 2, Both = Instance | Type }
