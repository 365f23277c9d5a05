/*
 * Places tag heads for penetration openings beside each opening in a view and moves them upward
 * until they clear heads that are already there. The constructor records the head position of
 * every independent tag the view owns. Each Head call adds its result to that list, so later calls
 * in the same object avoid it as well. Attach gives a tag an attached leader with an elbow just
 * left of the head. MovePreviouslyCentered finds leaderless tags whose head sits on their
 * opening's center and re-places each one in its own subtransaction, so it must run inside an open
 * transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using InteriorElevationGenerator.Infrastructure;

namespace InteriorElevationGenerator
{
    /// <summary>
    /// Preserves deliberate vertical radial layout used by existing EZ VDC penetration tags.
    /// </summary>
    internal sealed class PenetrationTagLayout
    {
        private readonly View _view;
        /// <summary>
        /// Occupied head positions in model coordinates; it starts with the view's existing tags
        /// and grows by one point on every Head call.
        /// </summary>
        private readonly List<XYZ> _heads;

        internal PenetrationTagLayout(Document doc, View view)
        {
            _view = view;
            _heads = new FilteredElementCollector(doc).OwnedByView(view.Id)
                                                      .OfClass(typeof(IndependentTag)).Cast<IndependentTag>()
                                                      .Select(t => t.TagHeadPosition).ToList();
        }

        internal XYZ Head(WallContent item)
        {
            XYZ right = _view.RightDirection.Normalize();
            XYZ up = _view.UpDirection.Normalize();
            // Starts at the opening center's coordinate along the view's right axis, then takes
            // the largest value over the eight transformed box corners, so the head clears the
            // opening's right-most extent.
            double radialCenter = item.Center.DotProduct(right);
            if (item.Box != null)
            {
                foreach (double x in new[] { item.Box.Min.X, item.Box.Max.X })
                    foreach (double y in new[] { item.Box.Min.Y, item.Box.Max.Y })
                        foreach (double z in new[] { item.Box.Min.Z, item.Box.Max.Z })
                            radialCenter = Math.Max(radialCenter,
                                item.Box.Transform.OfPoint(new XYZ(x, y, z)).DotProduct(right));
            }
            // Model feet per paper inch: at 1:48 this is 4.0, so the head lands 3 ft right of the
            // extent and 1 ft above the center.
            double paper = _view.Scale / 12.0;
            XYZ head = item.Center + right * (radialCenter - item.Center.DotProduct(right) + 0.75 * paper)
                                   + up * (0.25 * paper);
            // Each clash (another head within one paper inch sideways and 0.3 inch vertically)
            // lifts the head 0.35 inch; after 100 tries the last position is used even if it still
            // clashes.
            for (int attempt = 0; attempt < 100 && _heads.Any(p =>
                     Math.Abs((p - head).DotProduct(right)) < paper &&
                     Math.Abs((p - head).DotProduct(up)) < 0.30 * paper); attempt++)
            {
                head += up * (0.35 * paper);
            }
            // Recorded before returning so the next opening stacks above this one.
            _heads.Add(head);
            return head;
        }

        internal void Attach(IndependentTag tag, Reference reference, XYZ head)
        {
            tag.HasLeader = true;
            tag.LeaderEndCondition = LeaderEndCondition.Attached;
            tag.TagHeadPosition = head;
            XYZ right = _view.RightDirection.Normalize();
            // The elbow sits a quarter paper inch left of the head, along the normalized right
            // direction.
            tag.SetLeaderElbow(reference, head - right * (_view.Scale * 0.25 / 12.0));
        }

        internal void MovePreviouslyCentered(Document doc, View view, List<WallContent> openings)
        {
            foreach (IndependentTag tag in new FilteredElementCollector(doc).OwnedByView(view.Id)
                         .OfClass(typeof(IndependentTag)).Cast<IndependentTag>().ToList())
            {
                // Pinned tags and tags that already have a leader stay as they are.
                if (tag.Pinned || tag.HasLeader) continue;
                var ids = tag.GetTaggedElementIds();
                if (ids.Count != 1) continue;
                var id = ids.First();
                // A linked opening matches on link instance and linked element id; a host opening
                // needs no link instance and a matching host id.
                var opening = openings.FirstOrDefault(o => o.Source.IsLink
                    ? id.LinkInstanceId == o.Source.Link.Id && id.LinkedElementId == o.Element.Id
                    : id.LinkInstanceId == ElementId.InvalidElementId && id.HostElementId == o.Element.Id);
                if (opening == null) continue;
                // Only a head within 1e-5 ft of the opening center along both view axes counts as
                // centered.
                XYZ offset = tag.TagHeadPosition - opening.Center;
                if (Math.Abs(offset.DotProduct(view.RightDirection)) > 1e-5 ||
                    Math.Abs(offset.DotProduct(view.UpDirection)) > 1e-5)
                {
                    continue;                       // deliberate manual placement
                }
                // One subtransaction per tag, so a failure rolls back only that tag.
                using (var sub = new SubTransaction(doc))
                {
                    sub.Start();
                    try
                    {
                        // Single throws unless exactly one reference comes back; the general catch
                        // below then keeps the tag unchanged.
                        Attach(tag, tag.GetTaggedReferences().Single(), Head(opening));
                        doc.Regenerate();
                        sub.Commit();
                    }
                    catch (Autodesk.Revit.Exceptions.RegenerationFailedException)
                    {
                        // Regeneration failures reach the caller instead of being logged as a kept
                        // tag.
                        throw;
                    }
                    catch (Exception ex)
                    {
                        // Rolls back only if the subtransaction is still open, since the failure
                        // may come after Commit.
                        if (sub.GetStatus() == TransactionStatus.Started) sub.RollBack();
                        Log.Info($"Centered EZ penetration tag {tag.Id} was preserved: {ex.Message}");
                    }
                }
            }
        }
    }
}
