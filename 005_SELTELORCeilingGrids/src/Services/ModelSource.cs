/*
 * Wraps either the host document or one loaded Revit link with a key, a label and a transform into
 * host coordinates, and answers which ceilings it holds. Collect puts the host first, then each
 * link whose document is loaded, ordered by link name. Links are keyed by their UniqueId and the
 * host by a fixed key. Phase checks compare positions in the document's phase order, which is read
 * once on first use and cached.
 */
namespace SELTELOR.CeilingGrids.Services;

using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

// One source of ceilings: the host document itself or one loaded Revit link.
//
// ToHost returns the complete mapping from link coordinates into host coordinates
// (TotalTransform).
public sealed class ModelSource
{
    public const string HostKey = "host";

    public string Key { get; }
    public string Label { get; }
    public Document Document { get; }
    public Transform ToHost { get; }
    public RevitLinkInstance LinkInstance { get; }

    private List<Phase> _phases;

    private ModelSource(string key, string label, Document document, Transform toHost, RevitLinkInstance link)
    {
        this.Key = key;
        this.Label = label;
        this.Document = document;
        this.ToHost = toHost;
        this.LinkInstance = link;
    }

    public bool IsHost => this.LinkInstance == null;

    public IReadOnlyList<Phase> Phases
    {
        get { return this._phases ?? (this._phases = this.Document.Phases.Cast<Phase>().ToList()); }
    }

    // A ceiling without a phase exists in every phase.
    public bool ExistsInPhase(Ceiling ceiling, Phase phase)
    {
        if (phase == null) return true;

        // Each phase's position is its index in the document's phase order, or -1 when it is not
        // found. A ceiling whose created phase is not found counts as already created, and one
        // with no demolition phase is never demolished. Example: with phases A, B, C, a ceiling
        // created in A and demolished in C exists in B but not in C.
        int current = this.IndexOf(phase.Id);
        int created = this.IndexOf(ceiling.CreatedPhaseId);
        int demolished = this.IndexOf(ceiling.DemolishedPhaseId);

        return created <= current && (demolished < 0 || demolished > current);
    }

    private int IndexOf(ElementId phaseId)
    {
        for (int i = 0; i < this.Phases.Count; i++)
        {
            if (this.Phases[i].Id == phaseId) return i;
        }
        return -1;
    }

    public override string ToString()
    {
        return this.Label;
    }

    public static IList<ModelSource> Collect(Document host)
    {
        var sources = new List<ModelSource> { ForHost(host) };

        // A link whose document is not loaded returns null from GetLinkDocument and is left out.
        IEnumerable<(RevitLinkInstance link, Document linkDoc)> loaded = new FilteredElementCollector(host)
            .OfClass(typeof(RevitLinkInstance))
            .Cast<RevitLinkInstance>()
            .Select(link => (link, linkDoc: link.GetLinkDocument()))
            .Where(x => x.linkDoc != null)
            .OrderBy(x => x.link.Name);

        foreach (var entry in loaded)
        {
            sources.Add(new ModelSource(
                entry.link.UniqueId,
                entry.link.Name,
                entry.linkDoc,
                entry.link.GetTotalTransform(),
                entry.link));
        }
        return sources;
    }

    public static ModelSource ForHost(Document host)
    {
        return new ModelSource(HostKey, host.Title + " (current model)", host, Transform.Identity, null);
    }

    // Keywords narrow the list: a mismatch drops a ceiling from consideration.
    public List<Ceiling> CeilingsMatching(IEnumerable<string> keywords)
    {
        // Matching is an ordinal, case-sensitive substring test of the ceiling's name against any
        // trimmed keyword. Blank keywords are discarded, and an empty keyword list matches no
        // ceiling.
        string[] words = keywords.Where(k => !string.IsNullOrWhiteSpace(k)).Select(k => k.Trim()).ToArray();

        // Keeps ceilings in the primary option of a design option set and ceilings that belong to
        // no design option.
        var activeDesign = new LogicalOrFilter(
            new PrimaryDesignOptionMemberFilter(),
            new ElementDesignOptionFilter(ElementId.InvalidElementId));

        return new FilteredElementCollector(this.Document)
            .OfClass(typeof(Ceiling))
            .WherePasses(activeDesign)
            .Cast<Ceiling>()
            .Where(c => words.Any(w => c.Name.IndexOf(w, StringComparison.Ordinal) >= 0))
            .ToList();
    }
}
