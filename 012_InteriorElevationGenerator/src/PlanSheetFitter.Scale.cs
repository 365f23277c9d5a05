using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using InteriorElevationGenerator.Infrastructure;

namespace InteriorElevationGenerator
{
    internal sealed partial class PlanSheetFitter
    {
        private static readonly BuiltInParameter[] ScaleParameters =
        {
            BuiltInParameter.VIEW_SCALE, BuiltInParameter.VIEW_SCALE_PULLDOWN_IMPERIAL, BuiltInParameter.VIEW_SCALE_PULLDOWN_METRIC
        };

        /// <summary>
        /// Lets the plan's own scale be set when its view template controls the scale: the plan gets a
        /// template made from it that leaves the scale to the view, one per original template, marked as
        /// the fitter's own so later runs reuse it.
        /// </summary>
        private void UnlockScale(ViewPlan plan)
        {
            if (!(_doc.GetElement(plan.ViewTemplateId) is View template)) return;
            var scaleIds = ScaleParameters.Select(p => new ElementId(p)).ToList();
            var free = template.GetNonControlledTemplateParameterIds();
            if (scaleIds.All(free.Contains)) return;

            Schema schema = Schema.Lookup(SchemaId) ?? BuildSchema();
            if (!_templates.TryGetValue(template.UniqueId, out ElementId copyId))
            {
                copyId = new FilteredElementCollector(_doc).OfClass(typeof(View)).Cast<View>()
                    .Where(v => v.IsTemplate && v.GetEntity(schema) is { } e && e.IsValid() && e.Get<string>("SourceTemplate") == template.UniqueId)
                    .Select(v => v.Id).FirstOrDefault() ?? ElementId.InvalidElementId;
                if (copyId == ElementId.InvalidElementId)
                {
                    View copy = plan.CreateViewTemplate();
                    copy.Name = template.Name + " (EZ overview scale)";
                    copy.SetNonControlledTemplateParameterIds(free.Union(scaleIds).ToList());
                    var mark = new Entity(schema);
                    mark.Set("SourceTemplate", template.UniqueId);
                    copy.SetEntity(mark);
                    copyId = copy.Id;
                    Log.Info("Overview plan '" + plan.Name + "': template '" + template.Name + "' controls the scale; '" + copy.Name + "' leaves it to the plan.");
                }
                _templates[template.UniqueId] = copyId;
            }
            plan.ViewTemplateId = copyId;
        }

        private static Schema BuildSchema()
        {
            var builder = new SchemaBuilder(SchemaId);
            builder.SetSchemaName("SELTELOR_InteriorElevationOverviewTemplate");
            builder.SetVendorId("SELTELOR");
            builder.SetReadAccessLevel(AccessLevel.Public);
            builder.SetWriteAccessLevel(AccessLevel.Vendor);
            builder.AddSimpleField("SourceTemplate", typeof(string));
            return builder.Finish();
        }
    }
}
