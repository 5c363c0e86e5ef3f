using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Brinevan
{
    /// <summary>
    /// The launch options the player chooses: game language and renderer. The published client is
    /// Russian with the native Direct3D renderer; English texts ship in system/e and the DXVK
    /// renderer in system/dxvk. Apply lays the chosen set over system/ and keeps backups, so the
    /// next Restore brings back exactly the published files (the updater checks those).
    /// </summary>
    internal static class GameOptions
    {
        internal static readonly string[] Languages = { "ru", "e" };
        internal static readonly string[] Renderers = { "native", "dxvk" };
        const string BackupFolder = ".launch-backup";
        const string AddedList = "added.txt";

        /// <summary>
        /// Options are asked for when the choice isn't remembered, or when the saved language or
        /// renderer isn't one of the values handled here ("vulkan" asks again, "dxvk" does not).
        /// </summary>
        internal static bool MustAsk(Settings settings)
        {
            return !settings.RememberLaunchChoice || !Languages.Contains(settings.GameLanguage) || !Renderers.Contains(settings.Renderer);
        }

        internal static void Apply(string system, string language, string renderer)
        {
            if (!Languages.Contains(language)) throw new ArgumentException(Locale.T("Неизвестный язык игры: ") + language);
            if (!Renderers.Contains(renderer)) throw new ArgumentException(Locale.T("Неизвестный рендер: ") + renderer);
            // Always start from the published files, so switching back needs no special case.
            Restore(system);
            if (language == "e") Overlay(system, Path.Combine(system, "e"));
            if (renderer == "dxvk") Overlay(system, Path.Combine(system, "dxvk"));
        }

        static void Overlay(string system, string source)
        {
            if (!Directory.Exists(source)) throw new DirectoryNotFoundException(Locale.T("Файлы для выбранного режима не найдены. Нажмите «Починить клиент».") + "\n" + source);
            var backup = Path.Combine(system, BackupFolder);
            Directory.CreateDirectory(backup);
            var added = new HashSet<string>(Added(backup), StringComparer.OrdinalIgnoreCase);
            foreach (var file in Directory.GetFiles(source))
            {
                var name = Path.GetFileName(file);
                var target = Path.Combine(system, name);
                var saved = Path.Combine(backup, name);
                // The backup is written before the file changes; a file that did not exist is
                // listed so Restore deletes it.
                if (File.Exists(target)) { if (!File.Exists(saved)) File.Copy(target, saved); }
                else if (added.Add(name)) File.AppendAllText(Path.Combine(backup, AddedList), name + "\n", Encoding.UTF8);
                File.Copy(file, target, true);
            }
        }

        static string[] Added(string backup)
        {
            var list = Path.Combine(backup, AddedList);
            return File.Exists(list) ? File.ReadAllLines(list, Encoding.UTF8).Where(l => l.Length > 0).ToArray() : new string[0];
        }

        /// <summary>Puts back the files Apply replaced and removes the ones it added.</summary>
        internal static void Restore(string system)
        {
            var backup = Path.Combine(system, BackupFolder);
            if (!Directory.Exists(backup)) return;
            foreach (var name in Added(backup))
            {
                // Only plain names are ever listed; anything else is not ours to delete.
                if (name != Path.GetFileName(name)) continue;
                var target = Path.Combine(system, name);
                if (File.Exists(target)) File.Delete(target);
            }
            foreach (var saved in Directory.GetFiles(backup))
            {
                if (Path.GetFileName(saved) == AddedList) continue;
                File.Copy(saved, Path.Combine(system, Path.GetFileName(saved)), true);
            }
            Directory.Delete(backup, true);
        }
    }

    /// <summary>What the computer can run: Vulkan for DXVK needs a Vulkan device and the DXVK files.</summary>
    internal sealed class RendererSupport
    {
        internal bool Vulkan { get; private set; }

        internal RendererSupport(bool vulkan) { Vulkan = vulkan; }

        internal static RendererSupport Detect(string system)
        {
            return new RendererSupport(File.Exists(Path.Combine(system, "dxvk", "d3d9.dll")) && VulkanDevices() > 0);
        }

        [StructLayout(LayoutKind.Sequential)]
        struct InstanceCreateInfo
        {
            public int sType; public IntPtr pNext; public uint flags; public IntPtr pApplicationInfo;
            public uint enabledLayerCount; public IntPtr ppEnabledLayerNames; public uint enabledExtensionCount; public IntPtr ppEnabledExtensionNames;
        }
        [DllImport("vulkan-1.dll")] static extern int vkCreateInstance(ref InstanceCreateInfo info, IntPtr allocator, out IntPtr instance);
        [DllImport("vulkan-1.dll")] static extern int vkEnumeratePhysicalDevices(IntPtr instance, ref uint count, IntPtr devices);
        [DllImport("vulkan-1.dll")] static extern void vkDestroyInstance(IntPtr instance, IntPtr allocator);

        /// <summary>The number of Vulkan devices; 0 when the loader is missing or fails.</summary>
        static int VulkanDevices()
        {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT) return 0;
            try
            {
                // sType 1 is VK_STRUCTURE_TYPE_INSTANCE_CREATE_INFO; 0 is VK_SUCCESS.
                var info = new InstanceCreateInfo { sType = 1 };
                IntPtr instance;
                if (vkCreateInstance(ref info, IntPtr.Zero, out instance) != 0) return 0;
                try
                {
                    uint count = 0;
                    return vkEnumeratePhysicalDevices(instance, ref count, IntPtr.Zero) == 0 ? (int)count : 0;
                }
                finally { vkDestroyInstance(instance, IntPtr.Zero); }
            }
            catch (DllNotFoundException) { return 0; }
            catch (EntryPointNotFoundException) { return 0; }
            catch (BadImageFormatException) { return 0; }
        }
    }

    /// <summary>
    /// The Vulkan check the settings run. A broken driver can hang vkCreateInstance, so the check
    /// is bounded and its result logged for support.
    /// </summary>
    internal static class RendererProbe
    {
        internal static RendererSupport Check(string system, string storageFolder, CancellationToken token)
        {
            var probe = Task.Run(() => RendererSupport.Detect(system));
            var finished = probe.Wait((int)TimeSpan.FromSeconds(15).TotalMilliseconds, token);
            var support = finished ? probe.Result : new RendererSupport(false);
            AutoLogin.AppendLog(Path.Combine(storageFolder, "logs", "renderer-probe.log"), "vulkan=" + support.Vulkan + (finished ? "" : " timeout"));
            return support;
        }
    }

    /// <summary>
    /// Removes the personal l2voice UI state (ClientFilePolicy.IsPersonalVoiceFile) from the client,
    /// so a stale layout from an older voice module does not break the new one.
    /// </summary>
    internal static class VoiceUiStateCleanup
    {
        internal static int Run(string clientRoot, Action<string> log)
        {
            if (string.IsNullOrEmpty(clientRoot) || !Directory.Exists(clientRoot)) return 0;
            var removed = 0;
            var pending = new Stack<string>();
            pending.Push(clientRoot);
            while (pending.Count > 0)
            {
                var folder = pending.Pop();
                string[] files, children;
                // A folder the player cannot read holds nothing this cleanup could remove.
                try { files = Directory.GetFiles(folder); children = Directory.GetDirectories(folder); }
                catch (UnauthorizedAccessException) { continue; }
                foreach (var file in files)
                {
                    if (!TalroNo.ClientFilePolicy.IsPersonalVoiceFile(file)) continue;
                    try
                    {
                        File.SetAttributes(file, FileAttributes.Normal);
                        File.Delete(file);
                        removed++;
                        if (log != null) log(file);
                    }
                    catch (IOException) { }
                    catch (UnauthorizedAccessException) { }
                }
                foreach (var child in children)
                {
                    // Links may lead outside the client, and the UE5 folder belongs to another client.
                    if ((File.GetAttributes(child) & FileAttributes.ReparsePoint) != 0) continue;
                    var relative = child.Substring(clientRoot.TrimEnd('/', '\\').Length + 1);
                    if (TalroNo.ClientFilePolicy.IsOtherClientPath(relative)) continue;
                    pending.Push(child);
                }
            }
            return removed;
        }
    }
}
