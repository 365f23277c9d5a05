/*
 * Guards issue synchronization against the active Navisworks document being switched while a sync
 * is running. A sync counts as current only when the same Document instance is still the main
 * document and its file name is unchanged. RequireSyncDocument turns a mismatch into an
 * OperationCanceledException, so callers can stop the sync through normal cancellation handling.
 */
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Clash;
using Autodesk.Navisworks.Api.DocumentParts;
using Aga.Controls.Tree;
using RenneMex.Clash_Detection.Add_ons;
using RenneMex.Clash_Detection.Support_Classes;
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Windows.Media;
using LiveCharts.Wpf;
using LiveCharts;
using ColorConverter = System.Windows.Media.ColorConverter;
using System.Data.Common;

namespace RenneMex.Clash_Detection.UI
{
    /// <summary>
    /// Interaction logic for ClashManager.xaml
    /// </summary>
    public partial class ClashManager
    {
        private static bool IsSyncDocumentCurrent(Document document, string fileName)
        {
            // Both checks are needed, because a reopened file is a different instance and the same
            // instance can point to a different file.
            return ReferenceEquals(document, Autodesk.Navisworks.Api.Application.MainDocument)
                && document?.FileName == fileName;
        }

        private static void RequireSyncDocument(Document document, string fileName)
        {
            if (!IsSyncDocumentCurrent(document, fileName))
                throw new OperationCanceledException("The document changed during issue synchronization.");
        }

    }
}
