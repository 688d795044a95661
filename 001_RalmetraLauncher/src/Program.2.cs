using System.Runtime.Serialization;
using System.Windows.Forms;
using Ralmetra.Launcher.Core;
using Microsoft.Web.WebView2.Core;

namespace Ralmetra.Launcher
{
    /// <summary>
    /// Width and height, serialized as "width" then "height".
    /// </summary>
    [DataContract]
    internal sealed class Resolution
    {
        [DataMember(Name = "width", Order = 0)] public int Width { get; set; }
        [DataMember(Name = "height", Order = 1)] public int Height { get; set; }
    }
}
