using System.Text.Json;
using System.Text.Json.Serialization;

namespace Fireproofing.Services;

/// <summary>Profile shape sent to the runtime.</summary>
public enum FireproofProfile { Contour, Box }
