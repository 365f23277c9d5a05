using System.Text.Json;
using System.Text.Json.Serialization;

namespace Fireproofing.Services;

/// <summary>Whether a rule may assign a fireproofing family to columns, beams, or both.</summary>
public enum RuleTarget { Any, Columns, Beams }
/// <summary>Profile shape sent to the runtime.</summary>
public enum FireproofProfile { Contour, Box }
