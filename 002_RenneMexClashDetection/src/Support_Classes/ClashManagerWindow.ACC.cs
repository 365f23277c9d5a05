/*
 * Keeps, per ACC project, a roster that maps user IDs to display names, and turns it into a
 * name-to-ID directory for picking assignees. Rosters for all projects live in one JSON object
 * keyed by the project ID without its "b." prefix; Read takes one out and Store writes one back
 * while keeping the rest. ObserveIssues gathers the user IDs seen on issues, and Import merges
 * names from ParseCsv. Directory joins both, falls back to caller aliases and then to the raw ID,
 * and DirectoryFromIds makes every label unique.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RenneMex.Clash_Detection.Support_Classes
{
/// <summary>Shared assignee name map and CSV strictness for both surfaces.</summary>
public sealed class  AssigneeFallbackRoster
{
    /// <summary>
    /// Built with an ordinal comparer, so IDs differing only in case are separate entries; Import
    /// overwrites, so the latest name for an ID wins.
    /// </summary>
    public Dictionary<string, string> Names { get; set; } = new Dictionary<string, string>(StringComparer.Ordinal);
    /// <summary>
    /// Sorted, de-duplicated IDs; ObserveIssues replaces the whole list on each call.
    /// </summary>
    public List<string> ObservedUserIds { get; set; } = new List<string>();
    /// <summary>
    /// When false, Directory ignores its aliases argument and shows the raw ID for users with no
    /// imported name.
    /// </summary>
    public bool UseKnownNames { get; set; } = true;

    /// <summary>
    /// Strips a leading "b." in any case, so "b.abc" and "abc" share one roster; null becomes "".
    /// </summary>
    public static string ProjectKey(string project)
    { var value = project ?? ""; return value.StartsWith("b.", StringComparison.OrdinalIgnoreCase) ? value.Substring(2) : value; }

    /// <summary>
    /// A blank JSON, a missing project key or a null entry all give a new empty roster rather than
    /// null.
    /// </summary>
    public static AssigneeFallbackRoster Read(string json, string project)
    {
        if (string.IsNullOrWhiteSpace(json)) return new AssigneeFallbackRoster();
        var all = JsonConvert.DeserializeObject<Dictionary<string, AssigneeFallbackRoster>>(json);
        AssigneeFallbackRoster roster;
        return all != null && all.TryGetValue(ProjectKey(project), out roster) && roster != null ? roster : new AssigneeFallbackRoster();
    }

    public static string Store(string json, string project, AssigneeFallbackRoster roster)
    {
        var key = ProjectKey(project);
        // A null project or a bare "b." gives an empty key, which is refused before any JSON is
        // parsed.
        if (string.IsNullOrWhiteSpace(key)) throw new ArgumentException("Open an ACC project before importing names.");
        var all = json ?? "{}";
        Dictionary<string, AssigneeFallbackRoster> values = new Dictionary<string, AssigneeFallbackRoster>();
        if (!string.IsNullOrWhiteSpace(all))
            values = JsonConvert.DeserializeObject<Dictionary<string, AssigneeFallbackRoster>>(all) ?? values;
        // Only this project's entry is replaced; rosters of other projects are written back
        // unchanged.
        values[key] = roster;
        return JsonConvert.SerializeObject(values);
    }

    public void Observe(JToken issue) { ObserveIssues(new[] { issue }); }
    public void ObserveIssues(IEnumerable<JToken> issues)
    {
        // Seeded with the IDs already observed, so repeated calls add to the list rather than
        // replace it.
        var ids = new HashSet<string>(ObservedUserIds ?? new List<string>(), StringComparer.Ordinal);
        foreach (var issue in issues)
        {
            // assignedTo counts only when assignedToType is "user" (any case); watcher entries
            // that are not strings are skipped.
            if (string.Equals((string)issue?["assignedToType"], "user", StringComparison.OrdinalIgnoreCase))
                AddId(ids, (string)issue["assignedTo"]);
            var watchers = issue?["watchers"] as JArray ?? new JArray();
            foreach (var watcher in watchers)
                if (watcher.Type == JTokenType.String) AddId(ids, (string)watcher);
            AddId(ids, (string)issue?["createdBy"]);
            AddId(ids, (string)issue?["updatedBy"]);
        }
        ObservedUserIds = ids.OrderBy(id => id, StringComparer.Ordinal).ToList();
    }

    static void AddId(HashSet<string> ids, string id)
    {
        // Blank IDs are dropped and the rest trimmed, so " u1" and "u1" count once.
        if (!string.IsNullOrWhiteSpace(id)) ids.Add(id.Trim());
    }

    public void Import(IDictionary<string, string> names)
    {
        foreach (var pair in names) Names[pair.Key] = pair.Value;
    }

    public Dictionary<string, string> Directory(IDictionary<string, string> aliases = null)
    {
        var map = new Dictionary<string, string>(StringComparer.Ordinal);
        // Observed IDs come first, then IDs known only from imported names; Distinct keeps each ID
        // once.
        foreach (var id in (ObservedUserIds ?? new List<string>()).Concat(Names.Keys).Distinct(StringComparer.Ordinal))
        {
            string name;
            var label = Names.TryGetValue(id, out name) && !string.IsNullOrWhiteSpace(name) ? name : null;
            if (label == null && UseKnownNames && aliases != null)
                label = aliases.Where(pair => pair.Value == id).Select(pair => pair.Key).LastOrDefault();
            map[id] = string.IsNullOrWhiteSpace(label) ? id : label;
        }
        return DirectoryFromIds(map);
    }

    /// <summary>
    /// Inverts ID-to-label into label-to-ID with case-insensitive labels, adding " [id]" wherever a
    /// label could point to more than one user.
    /// </summary>
    public static Dictionary<string, string> DirectoryFromIds(IDictionary<string, string> namesById)
    {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Labels shared by two or more IDs, ignoring case: u1 "Ann" and u2 "ann" become "Ann [u1]"
        // and "ann [u2]".
        var duplicateNames = new HashSet<string>(namesById.GroupBy(pair => pair.Value, StringComparer.OrdinalIgnoreCase)
            .Where(group => group.Count() > 1).Select(group => group.Key), StringComparer.OrdinalIgnoreCase);
        foreach (var pair in namesById.OrderBy(pair => pair.Key, StringComparer.Ordinal))
        {
            // A label equal to a different ID is suffixed too, so u2 named "u1" becomes "u1 [u2]"
            // and cannot be read as user u1.
            var recorded = namesById.ContainsKey(pair.Value) && pair.Value != pair.Key;
            var label = (duplicateNames.Contains(pair.Value) || recorded) ? pair.Value + " [" + pair.Key + "]" : pair.Value;
            while (map.ContainsKey(label)) label = label + " [" + pair.Key + "]";
            // IDs are walked in ordinal order and the loop above keeps appending " [id]" until the
            // label is free, so the same input always gives the same keys.
            map.Add(label, pair.Key);
        }
        return map;
    }

    public static Dictionary<string, string> ParseCsv(string csv)
    {
        // The limit is on characters, 5 × 1024 × 1024, checked before any parsing.
        if (csv == null || csv.Length > 5 * 1024 * 1024) throw new ArgumentException("Choose a CSV smaller than 5 MB.");
        var first = csv.Split('\n')[0];
        // Semicolons are used only when the first line has a semicolon and no comma; otherwise
        // commas.
        var delimiter = first.Contains(";") && !first.Contains(",") ? ';' : ',';
        // Rows whose cells are all blank are dropped, so record numbers in later errors count
        // non-blank rows, with the header as record 1.
        var rows = ReadRows(csv.TrimStart('\uFEFF'), delimiter).Where(row => row.Any(value => !string.IsNullOrWhiteSpace(value))).ToList();
        if (rows.Count == 0) throw new ArgumentException("CSV is empty. Import admin_users.csv or use AutodeskId,Name headers.");
        // Keeps letters and digits only, lowercased: "autodesk_id", "Autodesk ID" and "AutodeskId"
        // all become "autodeskid".
        Func<string, string> header = value => new string(value.Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();
        var headers = rows[0].Select(header).ToList();
        var idIndex = headers.FindIndex(value => value == "autodeskid");
        var idHeader = "autodeskid";
        // A userid column is used only when no autodeskid column exists.
        if (idIndex < 0)
        {
            idIndex = headers.FindIndex(value => value == "userid");
            idHeader = "userid";
        }
        var nameIndex = headers.FindIndex(value => value == "name" || value == "fullname" || value == "displayname");
        var firstIndex = headers.IndexOf("firstname");
        var lastIndex = headers.IndexOf("lastname");
        if (idIndex < 0 || (nameIndex < 0 && firstIndex < 0 && lastIndex < 0))
            throw new ArgumentException("Import ACC admin_users.csv (autodesk_id and name), or a CSV with AutodeskId and Name columns. First/last name columns can supply a missing name. The id and email columns cannot be used as Autodesk IDs.");
        // name, fullname and displayname count as one kind, so a file with both Name and Full Name
        // is rejected as ambiguous.
        if (headers.Count(value => value == idHeader) != 1
            || headers.Count(value => value == "name" || value == "fullname" || value == "displayname") > 1
            || headers.Count(value => value == "firstname") > 1 || headers.Count(value => value == "lastname") > 1)
            throw new ArgumentException("CSV must have one Autodesk ID column and unambiguous name columns.");
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        for (var row = 1; row < rows.Count; row++)
        {
            var values = rows[row];
            if (values.Count != headers.Count)
                throw new ArgumentException("CSV record " + (row + 1) + " has the wrong number of columns.");
            var id = values[idIndex].Trim();
            var name = nameIndex < 0 ? "" : values[nameIndex].Trim();
            // First and last names fill only an empty name: "Ann" and "" give "Ann"; if all are
            // empty, "" is stored and Directory later shows the ID.
            if (name.Length == 0)
            {
                var firstName = firstIndex < 0 ? "" : values[firstIndex].Trim();
                var lastName = lastIndex < 0 ? "" : values[lastIndex].Trim();
                name = string.Join(" ", new[] { firstName, lastName }.Where(part => part.Length > 0));
            }
            // An "@" or any whitespace marks the value as not a user ID, such as an email address.
            if (id.Length == 0 || id.Contains("@") || id.Any(char.IsWhiteSpace) || id.Any(char.IsControl))
                throw new ArgumentException("CSV record " + (row + 1) + " needs an Autodesk user ID, not an email address.");
            if (name.Any(char.IsControl)) throw new ArgumentException("CSV record " + (row + 1) + " has an invalid name.");
            string duplicate;
            // Repeating an ID with the same name is accepted; a different name for it throws.
            if (result.TryGetValue(id, out duplicate) && duplicate != name) throw new ArgumentException("CSV has conflicting names for Autodesk ID " + id + ".");
            result[id] = name;
        }
        // Reached when the file has a header row and no records.
        if (result.Count == 0) throw new ArgumentException("CSV contains no Autodesk IDs.");
        return result;
    }

    /// <summary>
    /// Splits text into rows of cells with a small state machine: quoted fields may hold
    /// delimiters, line breaks and doubled quotes, and any stray quote throws.
    /// </summary>
    static List<List<string>> ReadRows(string csv, char delimiter)
    {
        var rows = new List<List<string>>(); var row = new List<string>(); var cell = new StringBuilder();
        var quoted = false; var closedQuote = false;
        for (var i = 0; i < csv.Length; i++)
        {
            var c = csv[i];
            if (quoted)
            {
                if (c == '"')
                {
                    // Inside quotes, "" adds one literal quote; a lone quote ends the field, after
                    // which only a delimiter or line break may follow.
                    if (i + 1 < csv.Length && csv[i + 1] == '"') { cell.Append('"'); i++; }
                    else { quoted = false; closedQuote = true; }
                }
                else cell.Append(c);
            }
            else if (c == delimiter || c == '\r' || c == '\n')
            {
                row.Add(cell.ToString()); cell.Clear(); closedQuote = false;
                // CRLF is consumed as one break; a line break inside quotes never reaches here and
                // stays in the cell.
                if (c != delimiter) { rows.Add(row); row = new List<string>(); if (c == '\r' && i + 1 < csv.Length && csv[i + 1] == '\n') i++; }
            }
            else if (c == '"' && cell.Length == 0 && !closedQuote) quoted = true;
            else if (closedQuote || c == '"') throw new ArgumentException("CSV has an invalid quoted field.");
            else cell.Append(c);
        }
        if (quoted) throw new ArgumentException("CSV has an unfinished quoted field.");
        // A last line without a trailing break still becomes a row; closedQuote covers a final
        // field of "" that left both cell and row empty.
        if (cell.Length > 0 || row.Count > 0 || closedQuote) { row.Add(cell.ToString()); rows.Add(row); }
        return rows;
    }
}
}
