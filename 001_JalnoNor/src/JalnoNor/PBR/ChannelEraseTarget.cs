using UnityEngine;

#pragma warning disable 1591

namespace JalnoNor.PBR
{
    /// <summary>
    /// Target setting for the per-layer Erase tool - which channel (Albedo through AO) the
    /// erase affects. Provides the erase colour and gates the redirect.
    /// </summary>
    public class ChannelEraseTarget : MonoBehaviour
    {
        public bool enableChannelErase = true;

        [Tooltip("Compensate the neutral-grey erase default for the channel's encoding. Mirrors PbrChannelsPanel.enableColorSpaceCompensation.")]
        public bool compensateColorSpace = true;

        [Tooltip("The channels panel this target's erase defaults read. Leave blank and it searches the scene.")]
        public PbrChannelsPanel channelsPanel;

        [Tooltip("Give up hunting for the scene's channels panel after this many lookups.")]
        public int maxPanelSearchTries = 30;

        /// <summary>
        /// Public and serialised, so the count survives in the scene; reset it to 0 to allow
        /// another round of lookups.
        /// </summary>
        public int panelSearchTries;

        void Awake()
        {
            ResolvePanel();
        }

        /// <summary>
        /// Finds the scene's <see cref="PbrChannelsPanel"/> when this target doesn't have one
        /// assigned, so the project setup doesn't need to wire it up by hand.
        /// </summary>
        public void ResolvePanel()
        {
            // An assigned panel, whether set in the inspector or by SetChannelsPanel, is never
            // replaced here.
            if (channelsPanel != null) return;
            // Caps the scene search, since SelectedChannel calls this on every read; after 30
            // failed lookups (by default) the target stays panel-less and erase behaves as
            // ordinary Albedo erase.
            if (panelSearchTries >= maxPanelSearchTries) return;
            panelSearchTries++;
            // Passing true includes inactive objects, so a hidden panel is still found.
            channelsPanel = FindObjectOfType<PbrChannelsPanel>(true);
        }

        /// <summary>
        /// Lets another script (e.g. PbrDemoSetup) hand this target a specific
        /// <see cref="PbrChannelsPanel"/> directly, rather than making it guess.
        /// </summary>
        public void SetChannelsPanel(PbrChannelsPanel panel)
        {
            // Null is accepted and clears the panel; the next read then searches again only if
            // tries remain.
            channelsPanel = panel;
        }

        /// <summary>
        /// The channel (<see cref="PaintChannel"/>) the Erase tool currently targets -
        /// read straight off the channels panel so this always matches whichever channel the
        /// designer last clicked, including self-healing if a reference was missed. Defaults to
        /// Albedo when no panel exists (plain layer-only mode - erase stays an ordinary erase).
        /// </summary>
        public PaintChannel SelectedChannel
        {
            get
            {
                ResolvePanel();
                // With no panel, Albedo is returned, which makes ShouldRedirectErase() false.
                if (channelsPanel == null) return PaintChannel.Albedo;
                return channelsPanel.activeChannel;
            }
        }

        /// <summary>
        /// True when Erase should paint the selected channel's neutral default instead of
        /// clearing alpha - only for channels past Albedo. Albedo keeps its ordinary
        /// transparent erase.
        /// </summary>
        public bool ShouldRedirectErase()
        {
            // Disabling this turns every channel back to ordinary transparent erase, whatever
            // channel is selected.
            if (!enableChannelErase) return false;
            return SelectedChannel != PaintChannel.Albedo;
        }

        /// <summary>
        /// Neutral erase colour (linear, 0..1) for <paramref name="ch"/>, encoded for the
        /// current color-space compensation setting.
        /// </summary>
        public Color EraseColorFor(PaintChannel ch)
        {
            var neutral = PaintEngine.GetChannelNeutralColor(ch);
            return WearToolPreset.ChannelWriteColor(neutral.r, neutral.g, neutral.b, compensateColorSpace);
        }

        public Color CurrentEraseColor()
        {
            // Reads SelectedChannel, so this may run a scene search as a side effect.
            return EraseColorFor(SelectedChannel);
        }
    }
}
