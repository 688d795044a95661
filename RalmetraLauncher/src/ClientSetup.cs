using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml.Linq;
using Ralmetra.Launcher.Core;

namespace Ralmetra.Launcher
{
    internal enum ClientArchitecture { X64, X32 }

    /// <summary>The rules that turn the player's settings into files beside the client.</summary>
    internal static class ClientSetup
    {
        /// <summary>
        /// The chosen client when it can run (x64 needs a 64-bit Windows), else the other one; "auto"
        /// prefers x64. Null when no client can run.
        /// </summary>
        public static ClientArchitecture? ResolveArchitecture(string setting, bool os64, bool hasX64, bool hasX32)
        {
            var x64 = os64 && hasX64;
            if (setting == "x32" && hasX32) return ClientArchitecture.X32;
            if (x64) return ClientArchitecture.X64;
            if (hasX32) return ClientArchitecture.X32;
            return null;
        }

        /// <summary>One subfolder per language id, e.g. languages/pt-BR.</summary>
        public static List<string> AvailableLanguages(string languagesFolder)
        {
            return Directory.Exists(languagesFolder)
                ? Directory.GetDirectories(languagesFolder).Select(Path.GetFileName).OrderBy(id => id, StringComparer.OrdinalIgnoreCase).ToList()
                : new List<string>();
        }

        /// <summary>
        /// The setting when installed; otherwise the UI culture ("pt-BR"), then its language ("pt"),
        /// then the first installed one. Null when none is installed.
        /// </summary>
        public static string ResolveLanguage(string setting, IList<string> installed, CultureInfo uiCulture)
        {
            string Find(Func<string, bool> fits) => installed.FirstOrDefault(fits);
            bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
            return Find(id => Same(id, setting)) ?? Find(id => Same(id, uiCulture.Name))
                   ?? Find(id => Same(id.Split('-')[0], uiCulture.TwoLetterISOLanguageName)) ?? installed.FirstOrDefault();
        }

        public static bool UseDxvk(string graphics, bool vulkanReady, bool dxvkFileExists)
        {
            if (graphics == "directx") return false;
            return dxvkFileExists && (graphics == "vulkan" || vulkanReady);
        }

        private static string Hash(string path) { return FileHashCache.Sha256File(path, null, default); }

        /// <summary>Copies the DXVK d3d9.dll beside the client unless that exact file is there already.</summary>
        public static void InstallDxvk(string folder, string source, string sha256, IList<string> known)
        {
            var target = Path.Combine(folder, "d3d9.dll");
            if (File.Exists(target) && Hash(target) == sha256) return;
            if (Hash(source) != sha256)
                throw new UpdateException("O DXVK da pasta do jogo não é o publicado (" + Path.GetFileName(Path.GetDirectoryName(source))
                                          + "/d3d9.dll). Use Reparar arquivos ou escolha DirectX.");
            File.Copy(source, target, true);
        }

        /// <summary>A d3d9.dll that is not one of the known DXVK builds belongs to someone else and stays.</summary>
        public static void RemoveDxvk(string folder, IList<string> known)
        {
            if (HasDxvk(folder, known)) File.Delete(Path.Combine(folder, "d3d9.dll"));
        }

        public static bool HasDxvk(string folder, IList<string> known)
        {
            var target = Path.Combine(folder, "d3d9.dll");
            return File.Exists(target) && known.Contains(Hash(target));
        }

        /// <summary>Copies the language's files over the pack; a file that is already equal is not rewritten.</summary>
        public static void SyncLanguage(string packFolder, string languageFolder)
        {
            if (!Directory.Exists(languageFolder)) return;
            foreach (var source in Directory.GetFiles(languageFolder, "*", SearchOption.AllDirectories))
            {
                var target = Path.Combine(packFolder, source.Substring(languageFolder.TrimEnd(Path.DirectorySeparatorChar).Length + 1));
                if (File.Exists(target) && File.ReadAllBytes(target).SequenceEqual(File.ReadAllBytes(source))) continue;
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(source, target, true);
            }
        }

        /// <summary>
        /// Sets &lt;LoginServer Host=".." Port=".."/&gt; under the root of ConfigOptions.xml; the rest of
        /// the file stays as it is, and an unchanged file is not rewritten.
        /// </summary>
        public static void PointServer(string configOptionsXml, string host, int port)
        {
            var document = File.Exists(configOptionsXml)
                ? XDocument.Load(configOptionsXml, LoadOptions.PreserveWhitespace)
                : new XDocument(new XElement("ConfigOptions"));
            var server = document.Root.Element("LoginServer");
            if (server == null) document.Root.Add(server = new XElement("LoginServer"));
            var portText = port.ToString(CultureInfo.InvariantCulture);
            if ((string)server.Attribute("Host") == host && (string)server.Attribute("Port") == portText && File.Exists(configOptionsXml)) return;
            server.SetAttributeValue("Host", host);
            server.SetAttributeValue("Port", portText);
            document.Save(configOptionsXml);
        }
    }

    [DataContract]
    internal sealed class VulkanInfo
    {
        [DataMember(Name = "ready", Order = 0)] public bool Ready { get; set; }
        [DataMember(Name = "loader32", Order = 1)] public bool Loader32 { get; set; }
    }

    /// <summary>Asks the Vulkan loader for a device; without a loader both answers are false.</summary>
    internal static class VulkanProbe
    {
        [StructLayout(LayoutKind.Sequential)]
        private struct InstanceCreateInfo
        {
            public int Type;
            public IntPtr Next;
            public uint Flags;
            public IntPtr Application;
            public uint LayerCount;
            public IntPtr Layers;
            public uint ExtensionCount;
            public IntPtr Extensions;
        }

        [DllImport("vulkan-1.dll")] private static extern int vkCreateInstance(ref InstanceCreateInfo info, IntPtr allocator, out IntPtr instance);
        [DllImport("vulkan-1.dll")] private static extern int vkEnumeratePhysicalDevices(IntPtr instance, ref uint count, IntPtr devices);
        [DllImport("vulkan-1.dll")] private static extern void vkDestroyInstance(IntPtr instance, IntPtr allocator);

        public static Task<VulkanInfo> DetectAsync()
        {
            return Task.Run(() =>
            {
                var system32 = Environment.GetFolderPath(Environment.SpecialFolder.SystemX86);
                return new VulkanInfo
                {
                    Ready = HasDevice(),
                    Loader32 = system32.Length > 0 && File.Exists(Path.Combine(system32, "vulkan-1.dll"))
                };
            });
        }

        private static bool HasDevice()
        {
            try
            {
                // 1 is VK_STRUCTURE_TYPE_INSTANCE_CREATE_INFO.
                var info = new InstanceCreateInfo { Type = 1 };
                if (vkCreateInstance(ref info, IntPtr.Zero, out var instance) != 0) return false;
                uint count = 0;
                var result = vkEnumeratePhysicalDevices(instance, ref count, IntPtr.Zero);
                vkDestroyInstance(instance, IntPtr.Zero);
                return result == 0 && count > 0;
            }
            catch (Exception) { return false; }
        }
    }

    internal static class DisplayModes
    {
        /// <summary>DEVMODEW, 220 bytes; only the size and the pixel fields are read.</summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct DevMode
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string DeviceName;
            public short SpecVersion, DriverVersion, Size, DriverExtra;
            public int Fields, PositionX, PositionY, Orientation, FixedOutput;
            public short Color, Duplex, YResolution, TTOption, Collate;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string FormName;
            public short LogPixels;
            public int BitsPerPel, PelsWidth, PelsHeight, DisplayFlags, DisplayFrequency;
            public int IcmMethod, IcmIntent, MediaType, DitherType, Reserved1, Reserved2, PanningWidth, PanningHeight;
        }

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern bool EnumDisplaySettings(string device, int mode, ref DevMode devMode);

        /// <summary>Distinct width x height, smallest first; the desktop alone where Windows can't be asked.</summary>
        public static List<Resolution> List()
        {
            var sizes = new SortedSet<(int, int)>();
            try
            {
                var mode = new DevMode { Size = (short)Marshal.SizeOf(typeof(DevMode)) };
                for (var i = 0; EnumDisplaySettings(null, i, ref mode); i++) sizes.Add((mode.PelsWidth, mode.PelsHeight));
            }
            catch (Exception) { }
            if (sizes.Count == 0) return new List<Resolution> { Desktop() };
            return sizes.Select(size => new Resolution { Width = size.Item1, Height = size.Item2 }).ToList();
        }

        public static Resolution Desktop()
        {
            var bounds = Screen.PrimaryScreen.Bounds;
            return new Resolution { Width = bounds.Width, Height = bounds.Height };
        }
    }
}
