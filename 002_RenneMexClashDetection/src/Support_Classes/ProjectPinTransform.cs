/*
 * Every call deserializes the whole blob. Set returns a new JSON string and never changes its
 * input, so the caller must store the returned string. The Dto fields s, r and t are the property
 * names used in the JSON.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace RenneMex.Clash_Detection.Support_Classes
{
    // Stores a transform (scale, rotation, translation) per project id as a small
    // JSON dictionary in a single string. A missing or malformed entry yields the identity.
    public static class ProjectPinTransform
    {
        public static PinTransform Get(string blob, string projectId)
        {
            Dictionary<string, Dto> map = Deserialize(blob);
            Dto t;
            // An entry counts only when it has exactly 9 rotation values and 3 translation values;
            // anything else falls back to the identity.
            if (map.TryGetValue(projectId, out t) && t != null
                && t.r != null && t.r.Length == 9 && t.t != null && t.t.Length == 3)
            {
                // A scale at or below 1e-9, including 0 and negatives, is replaced by 1.0. Has
                // does not check scale.
                return new PinTransform { Scale = t.s > 1e-9 ? t.s : 1.0, Rotation = t.r, Translation = t.t };
            }
            return PinTransform.Identity();
        }

        public static bool Has(string blob, string projectId)
        {
            Dictionary<string, Dto> map = Deserialize(blob);
            Dto t;
            return map.TryGetValue(projectId, out t) && t != null && t.r != null && t.r.Length == 9 && t.t != null && t.t.Length == 3;
        }

        public static string Set(string blob, string projectId, PinTransform t)
        {
            Dictionary<string, Dto> map = Deserialize(blob);
            // Any existing entry for this project id is overwritten. The array lengths are not
            // checked here, so an entry with wrong lengths is still written but Get returns the
            // identity for it.
            map[projectId] = new Dto { s = t.Scale, r = t.Rotation, t = t.Translation };
            return JsonConvert.SerializeObject(map);
        }

        private static Dictionary<string, Dto> Deserialize(string blob)
        {
            if (string.IsNullOrEmpty(blob))
            {
                return new Dictionary<string, Dto>();
            }

            try
            {
                // JSON "null" gives an empty map and a parse error is swallowed. So Set on a
                // malformed blob drops all of the blob's earlier entries.
                return JsonConvert.DeserializeObject<Dictionary<string, Dto>>(blob)
                    ?? new Dictionary<string, Dto>();
            }
            catch
            {
                return new Dictionary<string, Dto>();
            }
        }

        private class Dto
        {
            public double s;
            public double[] r;
            public double[] t;
        }
    }
}
