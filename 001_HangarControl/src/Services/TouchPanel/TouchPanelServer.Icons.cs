using System.Collections.Specialized;
using System.Globalization;
using HangarControl.Services.StreamDeck;

namespace HangarControl.Services.TouchPanel
{
    public sealed partial class TouchPanelServer
    {
        /// <summary>/icon/{id}?size=&amp;bg=&amp;fg=[&amp;state=][&amp;pos=][&amp;on=][&amp;off=], drawn by the icon library.</summary>
        static partial void RenderIcon(string iconId, NameValueCollection query, ref byte[]? png)
        {
            var options = new IconRenderOptions();
            if (int.TryParse(query["size"], NumberStyles.Integer, CultureInfo.InvariantCulture, out int size) && size > 0)
                options.Size = size;
            if (!string.IsNullOrEmpty(query["bg"])) options.BackgroundColor = "#" + query["bg"];
            if (!string.IsNullOrEmpty(query["fg"])) options.IconColor = "#" + query["fg"];
            if (int.TryParse(query["pos"] ?? query["state"], NumberStyles.Integer, CultureInfo.InvariantCulture, out int position))
                options.Position = position;
            options.OnText = query["on"];
            options.OffText = query["off"];
            png = IconLibrary.Instance.RenderIcon(iconId, options);
        }
    }
}
