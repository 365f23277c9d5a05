using Autodesk.Revit.DB;
using SELTELOR.ViewSheetManager.Core.Models;
using SELTELOR.ViewSheetManager.RevitVersioning;

namespace SELTELOR.ViewSheetManager.Services;

public sealed class ParameterService
{
	// Discovery samples a bounded number of elements per category: enough to
	// list every parameter that actually carries a value, without enumerating
	// whole categories of a large project on the Revit thread.
	private const int SamplePerCategory = 100;

	/// <summary>
	/// Union of analyzable parameters across the elements of the given
	/// categories and their types. A parameter is analyzable when it has a
	/// definition and a storage type.
	/// </summary>
	public IReadOnlyList<ParameterDescriptor> Discover(Document doc, IEnumerable<long> categoryIds)
	{
		var found = new Dictionary<string, ParameterDescriptor>(StringComparer.Ordinal);
		// A type shared by many sampled instances is read once across all categories.
		var seenTypes = new HashSet<long>();
		foreach (var categoryId in categoryIds)
		{
			using var collector = new FilteredElementCollector(doc)
				.OfCategoryId(RevitCompat.ToElementId(categoryId))
				.WhereElementIsNotElementType();
			// Only the first 100 instances per category are sampled, so a parameter that appears
			// only on later elements is not listed.
			foreach (var element in collector.Take(SamplePerCategory))
			{
				Collect(element, ParameterScope.Instance, found);
				var typeId = RevitCompat.ToLong(element.GetTypeId());
				// Type ids of 0 or less mean no type, and are skipped.
				if (typeId > 0 && seenTypes.Add(typeId) && doc.GetElement(element.GetTypeId()) is { } type)
					Collect(type, ParameterScope.Type, found);
			}
		}
		return [.. found.Values];
	}

	private static void Collect(Element element, ParameterScope scope,
		Dictionary<string, ParameterDescriptor> found)
	{
		foreach (Parameter p in element.Parameters)
		{
			// Parameters with no storage type or no definition cannot be read as a value and are
			// never offered.
			if (p.StorageType == StorageType.None || p.Definition is null) continue;
			var descriptor = Describe(p, scope);
			if (found.TryGetValue(descriptor.Key, out var existing))
			{
				// Present on both instances and types of this category: analyze
				// it from either.
				existing.Scope |= scope;
				existing.IsReadOnly &= descriptor.IsReadOnly;
			}
			else
				found.Add(descriptor.Key, descriptor);
		}
	}

	private static ParameterDescriptor Describe(Parameter p, ParameterScope scope)
	{
		var definition = p.Definition!;
		var descriptor = new ParameterDescriptor
		{
			Name = definition.Name,
			Scope = scope,
			ParameterId = RevitCompat.ToLong(p.Id),
			IsReadOnly = p.IsReadOnly,
			IsYesNo = IsYesNo(p),
		};
		// Origin is chosen in order built-in, shared, then by name; Find uses that same order, so
		// a descriptor is looked up the way it was found.
		if (definition is InternalDefinition i && i.BuiltInParameter != BuiltInParameter.INVALID)
		{
			descriptor.Origin = ParameterOrigin.BuiltIn;
			descriptor.BuiltInId = (long)i.BuiltInParameter;
		}
		else if (p.IsShared)
		{
			descriptor.Origin = ParameterOrigin.Shared;
			descriptor.SharedGuid = p.GUID;
		}
		else
			descriptor.Origin = ParameterOrigin.Project;
		return descriptor;
	}

	/// <summary>
	/// Parameters discovered on an already-gathered sample of elements rather
	/// than by category id.
	/// </summary>
	public IReadOnlyList<ParameterDescriptor> DiscoverOn(IEnumerable<Element> sample)
	{
		var found = new Dictionary<string, ParameterDescriptor>(StringComparer.Ordinal);
		foreach (var element in sample)
			Collect(element, ParameterScope.Instance, found);
		return [.. found.Values];
	}

	public static bool IsYesNo(Parameter p)
	{
		// Treat an unreadable data type as not a Yes/No parameter.
		try
		{
			return p.StorageType == StorageType.Integer
				&& p.Definition.GetDataType() == SpecTypeId.Boolean.YesNo;
		}
		catch (Autodesk.Revit.Exceptions.ApplicationException)
		{
			return false;
		}
	}

	public static Parameter? Find(Element element, ParameterDescriptor d)
	{
		if (d.BuiltInId is { } builtIn)
			return element.get_Parameter((BuiltInParameter)builtIn);
		if (d.SharedGuid is { } guid)
			return element.get_Parameter(guid);
		return element.LookupParameter(d.Name);
	}

	/// <summary>
	/// Creates the read-only reader used by analysis.
	/// </summary>
	public ParameterValueReader CreateReader(Document doc, ParameterDescriptor descriptor) =>
		new(doc, descriptor);
}

/// <summary>
/// Reads one parameter's value as text (string, element name or value
/// string). Type parameters are read through the element type; the type
/// lookup is cached because instances share a bounded set of types.
/// </summary>
public sealed class ParameterValueReader(Document doc, ParameterDescriptor descriptor)
{
	private readonly Document _doc = doc;
	private readonly ParameterDescriptor _descriptor = descriptor;
	private readonly Dictionary<long, (ValueState State, string? Value)> _typeCache = new();

	public ValueState Read(Element element, out string? value)
	{
		// Instance-scope descriptors are read from the element first; when the
		// element lacks the parameter, its type is read instead.
		if ((_descriptor.Scope & ParameterScope.Instance) != 0 || _descriptor.Scope == 0)
		{
			if (Find(element) is { } p)
				return Format(p, out value);
		}
		var typeId = element.GetTypeId();
		var typeKey = RevitCompat.ToLong(typeId);
		if (typeKey <= 0)
		{
			value = null;
			return ValueState.Missing;
		}
		// Type results, including Missing and Empty, are cached per type id, which holds only
		// while the document is unchanged during one reader's life.
		if (!_typeCache.TryGetValue(typeKey, out var cached))
		{
			var type = _doc.GetElement(typeId);
			var p = type is null ? null : Find(type);
			cached = p is null
				? (ValueState.Missing, null)
				: (Format(p, out var typeValue), typeValue);
			_typeCache[typeKey] = cached;
		}
		value = cached.Value;
		return cached.State;
	}

	private Parameter? Find(Element element)
	{
		if (_descriptor.BuiltInId is { } builtIn)
			return element.get_Parameter((BuiltInParameter)builtIn);
		if (_descriptor.SharedGuid is { } guid)
			return element.get_Parameter(guid);
		return element.LookupParameter(_descriptor.Name);
	}

	private ValueState Format(Parameter p, out string? value)
	{
		value = null;
		if (!p.HasValue) return ValueState.Empty;
		switch (p.StorageType)
		{
			case StorageType.String:
				value = p.AsString();
				break;
			case StorageType.ElementId:
				var id = p.AsElementId();
				// The display string comes first; a raw id with no display string falls back to
				// the element name, and an invalid id gives an empty value.
				value = p.AsValueString()
					?? (id == ElementId.InvalidElementId ? null : _doc.GetElement(id)?.Name);
				break;
			case StorageType.Integer:
				value = p.AsValueString() ?? p.AsInteger().ToString();
				break;
			case StorageType.Double:
				value = p.AsValueString();
				break;
		}
		// Whitespace-only text counts as Empty, so "  " and "" never form a group.
		value = value?.Trim();
		return string.IsNullOrEmpty(value) ? ValueState.Empty : ValueState.HasValue;
	}
}
