/*
 * Draws the QTE prompt as a TextMeshPro label on the root canvas that holds the game's crosshair
 * text. The label is created on the first Show for a given GameMainBase, restyled from the
 * crosshair text on every Show, deactivated by Hide and destroyed by Dispose. Show hides the label
 * whenever the crosshair, its font or its canvas cannot be found.
 */
using System;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace MimesisEscape
{
    internal sealed class QteHud
    {
        /// <summary>
        /// Reads the crosshairui field of GameMainBase by reflection through AccessTools.
        /// </summary>
        private static readonly FieldInfo CrosshairField = AccessTools.Field(typeof(GameMainBase), "crosshairui");
        private GameMainBase owner;
        private TextMeshProUGUI label;

        internal void Show(GameMainBase main, string text)
        {
            if (main == null) { Hide(); return; }
            var crosshair = CrosshairField.GetValue(main) as UIPrefab_crosshair;
            if (crosshair == null) { Hide(); return; }
            var source = crosshair.UE_UI_Text;
            var canvas = source.GetComponentInParent<Canvas>();
            if (source.font == null || canvas == null) { Hide(); return; }
            // A new GameMainBase means a new HUD, so the old label is destroyed and a new one is
            // built.
            if (label == null || owner != main)
            {
                Dispose(); owner = main;
                var prompt = new GameObject("MimesisEscapePrompt", typeof(RectTransform), typeof(TextMeshProUGUI));
                prompt.layer = source.gameObject.layer;
                prompt.transform.SetParent(canvas.rootCanvas.transform, false);
                label = prompt.GetComponent<TextMeshProUGUI>();
                // Rich text is off, so key names and localized strings are shown as written.
                label.raycastTarget = false; label.richText = false;
                label.alignment = TextAlignmentOptions.Center;
                // The anchor sits at the horizontal center, 28% of the height up from the bottom,
                // holding a 900 by 80 box.
                label.rectTransform.anchorMin = label.rectTransform.anchorMax = new Vector2(.5f, .28f);
                label.rectTransform.pivot = new Vector2(.5f, .5f);
                label.rectTransform.anchoredPosition = Vector2.zero;
                label.rectTransform.sizeDelta = new Vector2(900, 80);
            }
            // The style is copied on every call, so the label follows any change to the crosshair
            // text's look.
            label.font = source.font; label.fontSharedMaterial = source.fontSharedMaterial;
            label.fontSize = source.fontSize; label.fontStyle = source.fontStyle;
            label.color = source.color; label.enableVertexGradient = source.enableVertexGradient;
            label.colorGradient = source.colorGradient; label.characterSpacing = source.characterSpacing;
            label.wordSpacing = source.wordSpacing; label.lineSpacing = source.lineSpacing;
            label.text = text;
            GameLocalization.ApplyDirection(label);
            label.gameObject.SetActive(true);
        }
        internal void Hide() { if (label != null) label.gameObject.SetActive(false); }
        internal void Dispose() { if (label != null) UnityEngine.Object.Destroy(label.gameObject); label = null; owner = null; }
    }
}
