using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Bastion.Simulation.Mcu.RiscV64;

/// <summary>
/// Finds the files a Linux board boots from. Kernels, RAM disks and disk images are too big for
/// the repository, so they are fetched into firmware/linux (python firmware/fetch-linux.py). That
/// folder is looked for beside the application and in every folder above it, and above the
/// working directory, so a build output deep inside the source tree still finds it.
/// </summary>
public static class LinuxAssets
{
    /// <summary>The firmware/linux folders that exist, nearest first.</summary>
    public static IEnumerable<string> Folders =>
        Roots().Select(r => Path.Combine(r, "firmware", "linux")).Where(Directory.Exists).Distinct();

    private static IEnumerable<string> Roots()
    {
        foreach (string start in new[] { AppContext.BaseDirectory, Directory.GetCurrentDirectory() })
            for (var dir = new DirectoryInfo(start); dir is not null; dir = dir.Parent)
                yield return dir.FullName;
    }

    /// <summary>
    /// The full path of a file a parameter names: as given (absolute, or relative to the working
    /// directory), then relative to any folder up the tree, then inside firmware/linux. Null when
    /// the name is empty or nothing matches.
    /// </summary>
    public static string? Resolve(string? spec)
    {
        if (string.IsNullOrWhiteSpace(spec)) return null;
        spec = spec.Trim();
        if (File.Exists(spec)) return Path.GetFullPath(spec);
        if (Path.IsPathRooted(spec)) return null;
        foreach (string root in Roots())
        {
            string direct = Path.Combine(root, spec);
            if (File.Exists(direct)) return Path.GetFullPath(direct);
        }
        foreach (string folder in Folders)
        {
            string inside = Path.Combine(folder, spec);
            if (File.Exists(inside)) return Path.GetFullPath(inside);
        }
        return null;
    }

    /// <summary>
    /// The fetched kernel: firmware/linux/Image for the virt machine (null variant), or
    /// firmware/linux/duo/Image and duos/Image for Milk-V's vendor kernels. A Debian kernel kept
    /// under its package name (vmlinux-*, vmlinuz-*) is taken when no Image is there.
    /// </summary>
    public static string? DefaultKernel(string? variant) => Find(variant, "Image", "vmlinu*");

    /// <summary>The fetched RAM disk beside the default kernel (initrd*, rootfs.cpio*), or null.</summary>
    public static string? DefaultInitrd(string? variant) => Find(variant, "initrd*", "rootfs.cpio*");

    private static string? Find(string? variant, params string[] patterns)
    {
        foreach (string folder in Folders)
        {
            string dir = string.IsNullOrEmpty(variant) ? folder : Path.Combine(folder, variant);
            if (!Directory.Exists(dir)) continue;
            foreach (string pattern in patterns)
            {
                string? hit = Directory.GetFiles(dir, pattern).OrderBy(f => f, StringComparer.Ordinal).FirstOrDefault();
                if (hit is not null) return hit;
            }
        }
        return null;
    }
}
