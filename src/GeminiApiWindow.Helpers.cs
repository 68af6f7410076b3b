/*
 * Connects the render window to helper stores and clients, and builds prompt lines from scene
 * specifications. Most members are one-line wrappers that hand the window's root folder or entered
 * key to a helper. The nested helper merges interior and exterior text into one line when the two
 * match or the scene covers a single area. Close-up generation renders first, then saves the guide
 * and the result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using static CyteVan.GeminiImageClient;


namespace CyteVan
{
    public partial class GeminiApiWindow : Window, IFloorPlanHost
    {
        private sealed partial class SpecRuleLines
        {
            internal string[] notes;
            internal GeminiApiWindow window;
            internal string scene;
            internal List<string> lines = new();

            /// <summary>
            /// Uses non-blank custom notes for one choice, the standard rules for that choice when
            /// there are no notes or for a second choice, and a fixed text for any other value.
            /// </summary>
            internal string PeopleInstruction(string value, SpecArea area)
            {
                if (value == akx.bhk.CF())
                {
                    string custom = SceneSpecificationNotes.Value(notes, area, akx.bhk.Si());
                    return string.IsNullOrWhiteSpace(custom)
                        ? PeopleRealism.Rules : PeopleRealism.Custom(custom);
                }
                if (value == akx.bhk.abv()) return PeopleRealism.Rules;
                return akx.bhk.aHT();
            }

            internal void AddSpecLine(int index, string label, Func<string, SpecArea, string> instruction)
            {
                // At index 1 the exterior default is the first listed choice rather than the
                // current selection, so the two areas can differ by default.
                string value(SpecArea area)
                    => instruction(SceneSpecificationNotes.ChoiceValue(notes, area, label,
                        index == 1 && area == SpecArea.Exterior
                            ? GeminiApiWindow.SpecChoices[1][0] : window.selectedSpecs[index],
                        GeminiApiWindow.SpecChoices[index]), area);

                string inside = value(SpecArea.Interior);
                string outside = value(SpecArea.Exterior);
                // One line is enough when the scene covers a single area or both texts match; only
                // one scene value takes the exterior text, and empty text is skipped.
                if (scene == akx.bhk.dZ() || scene == akx.bhk.dz() || inside == outside)
                {
                    string text = scene == akx.bhk.dz() ? outside : inside;
                    if (text.Length > 0) lines.Add(text);
                    return;
                }

                if (inside.Length > 0) lines.Add(akx.bhk.aHt() + inside);
                if (outside.Length > 0) lines.Add(akx.bhk.aHU() + outside);
            }
        }

        /// <summary>
        /// Takes the log of the ratio of the two aspects, so too wide and too tall score alike: a
        /// 2x1 format on a 100x100 area gives |ln 2| ≈ 0.69, and 16x9 on 1600x900 gives 0.
        /// </summary>
        static double AspectDistance(RenderFormat format, Int32Rect area)
            => Math.Abs(Math.Log((double)format.Width / format.Height * area.Height / area.Width));

        void AddToHistory(GeminiSession saved, string model, string size)
            => RenderHistoryStore.Add(root, saved, model, size);

        static string FramingInstruction(byte[] framingSource)
            => FramingGuide.Instruction(framingSource);

        byte[] ApplyMaterialMap(string mapKey, string scene, byte[] requestSource)
            => MaterialMap.Apply(root, mapKey, scene, requestSource);

        static string ZoomWarning(byte[] framingSource, byte[] resultBytes)
            => FramingGuide.ZoomWarning(framingSource, resultBytes);

        (List<RenderHistoryCard>, List<(RenderHistoryEntry, string)>, int, BitmapImage) LoadHistory(
            bool reconcile, string key)
        {
            if (reconcile) RenderHistoryStore.Reconcile(root);
            List<string> favorites = FavoritesStore.Load(root, key);
            // Favourite names are matched with an ordinal, case-sensitive set; the thumbnail comes
            // from the first of up to three favourites, or is null when there are none.
            List<RenderHistoryCard> cards = RenderHistoryCard.Load(root, key, 12, 0,
                new HashSet<string>(favorites, StringComparer.Ordinal));
            BitmapImage thumbnail = RenderHistoryCard.LoadFavorites(root, key,
                favorites.Take(3).ToList()).FirstOrDefault()?.Thumbnail;
            return (cards, ReadPhotoSequence(key), favorites.Count, thumbnail);
        }

        Task<int[]> LocateCloseUpAsync(byte[] image, string description, CancellationToken token)
            => CloseUpLocator.LocateAsync(ApiKey.Password, image, description, token);

        async Task<GeminiImageResult> GenerateCloseUpAsync(byte[] image, CloseUpRequest request, CancellationToken token)
        {
            string key = GeminiAccess.ReadKey(ApiKey.Password);
            byte[] guide = request.ReadDetail(image);
            byte[] reference = MaterialReferenceImages.ForRequest(image);
            // Model and size are read once, so the saved close-up records the settings the call
            // used even if the selection changes during the await.
            string modelName = SelectedModel;
            string imageSize = SelectedSize;
            CostLedger.Feature = akx.bhk.akw();
            GeminiImageResult result = await CloseUpClient().GenerateCloseUpAsync(
                key, modelName, imageSize, reference, guide,
                request.Scene, request.Description?.Trim() ?? "", token, request.References,
                request.CameraStyle);
            // Saving happens only after a successful render; an exception from the call skips it.
            await SaveCloseUpAsync(guide, result.Image, request.Description?.Trim() ?? "",
                modelName, imageSize);
            return result;
        }
    }
}
