using UnityEngine;
using UnityEngine.UIElements;

namespace JalnoNor.PBR.Photo
{
    /// <summary>
    /// Fills a sidebar's header placeholder with the standard panel header: an icon, a title
    /// and a one-line subtitle.
    /// </summary>
    public class PanelHeaderController : MonoBehaviour
    {
        /// <summary>What one header shows and where it goes.</summary>
        public class HeaderInfo
        {
            /// <summary>Name of the element in the panel's tree the header is built into.</summary>
            public string placeholder;
            /// <summary>Icon name under Resources/Icons.</summary>
            public string icon;
            public string title;
            public string sub;
        }

        /// <summary>Builds the header into <paramref name="root"/>'s placeholder; the root itself when there is none.</summary>
        public void BuildHeader(VisualElement root, HeaderInfo info)
        {
            if (root == null || info == null) return;
            VisualElement host = string.IsNullOrEmpty(info.placeholder) ? null : root.Q<VisualElement>(info.placeholder);
            if (host == null)
            {
                Debug.LogWarning("[PanelHeader] placeholder '" + info.placeholder + "' missing; header built at the top of the panel.");
                host = new VisualElement();
                root.Insert(0, host);
            }
            host.Clear();
            host.AddToClassList("panel-header");

            var icon = new VisualElement();
            icon.AddToClassList("panel-header-icon");
            var art = string.IsNullOrEmpty(info.icon) ? null : Resources.Load<Texture2D>("Icons/" + info.icon);
            if (art != null) icon.style.backgroundImage = new StyleBackground(art);
            host.Add(icon);

            var text = new VisualElement();
            text.AddToClassList("panel-header-text");
            var title = new Label(info.title ?? "");
            title.AddToClassList("panel-header-title");
            text.Add(title);
            if (!string.IsNullOrEmpty(info.sub))
            {
                var sub = new Label(info.sub);
                sub.AddToClassList("panel-header-sub");
                text.Add(sub);
            }
            host.Add(text);
        }
    }
}
