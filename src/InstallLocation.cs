/*
 * Chooses, checks and claims the folder that the setup program installs to, updates or uninstalls.
 * Validate normalizes a path and rejects relative paths, drive roots and paths inside Windows.
 * Recognized accepts a folder only if its state file, receipt envelope and file-manifest hash
 * agree. Resolve picks the folder from flags, the running game, the registry or the default, in
 * that order. CheckDestination refuses folders holding unrelated files, and BeginDestination
 * writes a claim file that later lets CheckDestination accept the installer's own leftovers.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace TenthRiftSetup
{
  static class InstallLocation
  {
    /// <summary>
    /// Last fallback in Resolve, and it still goes through Validate.
    /// </summary>
    internal static string Default => Path.Combine(Environment.GetFolderPath(
      Environment.SpecialFolder.LocalApplicationData), "Programs", "TheTenthRift");

    internal static string Validate(string? path)
    {
      if (string.IsNullOrWhiteSpace(path) || !Path.IsPathRooted(path))
        throw new Exception("Choose an absolute installation folder.");
      // Trailing separators are trimmed so later equality checks match; "C:\Games\Rift\" becomes
      // "C:\Games\Rift".
      var full = Path.GetFullPath(path!.Trim()).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
      Release.SafePath(full);
      // For "C:\", full is "C:" and the trimmed root is also "C:", so the two compare equal and
      // the path is rejected.
      if (full.Length < 4 || string.Equals(full, Path.GetPathRoot(full).TrimEnd(Path.DirectorySeparatorChar),
        StringComparison.OrdinalIgnoreCase))
        throw new Exception("Choose a game subfolder, not the root of a drive.");
      var windows = Environment.GetFolderPath(
        Environment.SpecialFolder.Windows).TrimEnd(Path.DirectorySeparatorChar);
      // Appending the separator keeps "C:\WindowsGames" from counting as inside "C:\Windows".
      if (windows.Length > 0 && (string.Equals(full, windows, StringComparison.OrdinalIgnoreCase) ||
          full.StartsWith(windows + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)))
        throw new Exception("Choose a game folder outside Windows.");
      return full;
    }

    internal static bool Recognized(string path, bool verifyExecutable = true)
    {
      // Any failure, such as bad JSON, a missing key, a rejected envelope or an IO error, means
      // "not recognized" instead of an exception.
      try
      {
        path = Validate(path);
        var statePath = Path.Combine(path, "install-state.json");
        var receiptPath = Path.Combine(path, "Game", "TheTenthRift",
          "ReleaseReceipt.json");
        if (!File.Exists(statePath) || !File.Exists(receiptPath) ||
            Release.Str(Release.Parse(File.ReadAllText(statePath)), "product") !=
            "TheTenthRiftPC")
          return false;
        var receipt = Release.Envelope(File.ReadAllBytes(receiptPath),
          "ttr.pc-install-receipt.v1");
        // Receipts from another channel or with a revision below 53 are not accepted.
        if (Release.Str(receipt, "channel") != "pc-alpha" ||
            Release.Num(receipt, "revision") < 53L)
          return false;
        var filesManifest = Path.Combine(path, "Game", "TheTenthRift",
          "ReleaseFiles.json");
        if (!File.Exists(filesManifest) || Release.HashFile(filesManifest) !=
            Release.Str(receipt, "files_manifest_sha256"))
          return false;
        // Every caller in this class passes false, so a folder with a missing or altered
        // executable still counts as an installation.
        return !verifyExecutable || Release.HashFile(Path.Combine(path, "Game",
          "TheTenthRift", "Binaries", "Win64", "TheTenthRift.exe")) ==
          Release.Str(receipt, "native_exe_sha256");
      }
      catch
      {
        return false;
      }
    }

    internal static string Resolve(string[] args)
    {
      // Uninstall mode only ever uses the folder holding this running program, with no fallback.
      if (args.Contains("--uninstall"))
      {
        var root = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        if (!Recognized(root!, false))
          throw new Exception("The uninstaller does not belong to a recognized installation.");
        return Validate(root);
      }

      var dirIndex = Array.IndexOf(args, "--install-dir");
      if (dirIndex >= 0)
      {
        if (dirIndex + 1 >= args.Length)
          throw new Exception("Missing installation folder.");
        return Validate(args[dirIndex + 1]);
      }

      var waitIndex = Array.IndexOf(args, "--wait-pid");
      // For an update, the root is taken from the running game's path;
      // "D:\Rift\Game\TheTenthRift\Binaries\Win64\TheTenthRift.exe" minus the suffix gives
      // "D:\Rift".
      if (args.Contains("--update") && waitIndex >= 0 && waitIndex + 1 < args.Length &&
          int.TryParse(args[waitIndex + 1], out var pid))
      {
        try
        {
          using var process = Process.GetProcessById(pid);
          var exePath = process.MainModule!.FileName;
          var suffix = Path.DirectorySeparatorChar + "Game" + Path.DirectorySeparatorChar + "TheTenthRift" +
            Path.DirectorySeparatorChar + "Binaries" + Path.DirectorySeparatorChar + "Win64" +
            Path.DirectorySeparatorChar + "TheTenthRift.exe";
          if (exePath.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
          {
            var baseDir = exePath.Substring(0, exePath.Length - suffix.Length);
            if (Recognized(baseDir, false))
              return Validate(baseDir);
          }
        }
        catch (ArgumentException) { }
        catch (InvalidOperationException) { }
        catch (System.ComponentModel.Win32Exception) { }
      }

      using var key = Registry.CurrentUser.OpenSubKey(
        @"Software\Microsoft\Windows\CurrentVersion\Uninstall\TheTenthRiftPC");
      // A registry folder is also accepted when an interrupted swap is pending, even though it no
      // longer passes Recognized.
      if (key?.GetValue("InstallLocation") is string registryPath && !string.IsNullOrEmpty(registryPath) &&
          (Recognized(registryPath, false) || Release.HasPendingSwap(Validate(registryPath))))
        return Validate(registryPath);
      return Validate(Default);
    }

    internal static void CheckDestination(string root)
    {
      root = Validate(root);
      // A missing folder or an existing installation needs no scan.
      if (!Directory.Exists(root) || Recognized(root, false))
        return;
      var claim = Path.Combine(root, ".ttr-installing.json");
      Release.SafePath(claim);
      // The claim only counts if it names this exact normalized folder, so a claim file copied
      // from elsewhere grants nothing.
      var trusted = false;
      if (File.Exists(claim))
      {
        var parsed = Release.Parse(File.ReadAllText(claim));
        trusted = Release.Str(parsed, "product") == "TheTenthRiftPC" &&
          string.Equals(Release.Str(parsed, "path"), root, StringComparison.OrdinalIgnoreCase);
      }
      foreach (var path in Directory.EnumerateFileSystemEntries(root))
      {
        Release.SafePath(path);
        var name = Path.GetFileName(path);
        if (trusted && (name == ".ttr-installing.json" ||
            (name == "DownloadCache" && Directory.Exists(path))))
          continue;
        if (trusted && name == "install-state.json" && File.Exists(path) &&
            new FileInfo(path).Length <= 4096 &&
            Release.Str(Release.Parse(File.ReadAllText(path)), "product") == "TheTenthRiftPC")
          continue;
        // 52 is the 15-character ".ttr-swap.json." prefix, plus 32 hex GUID digits, plus ".part".
        if (trusted && File.Exists(path) && name.StartsWith(".ttr-swap.json.") &&
            name.EndsWith(".part") && name.Length == 52 &&
            Guid.TryParseExact(name.Substring(15, 32), "N", out _))
          continue;
        // Accepts "staging-", "failed-" and "previous-" folders with a 32-digit GUID (lengths 40,
        // 39, 41), even without a claim.
        var package = Directory.Exists(path) &&
          ((name.StartsWith("staging-") && name.Length == 40 && Guid.TryParseExact(name.Substring(8), "N", out _)) ||
           (name.StartsWith("failed-") && name.Length == 39 && Guid.TryParseExact(name.Substring(7), "N", out _)) ||
           (name.StartsWith("previous-") && name.Length == 41 && Guid.TryParseExact(name.Substring(9), "N", out _)));
        // Uninstall.exe is allowed only if its hash matches this running program's own file.
        if (!package && (name != "Uninstall.exe" || !File.Exists(path) ||
            Release.HashFile(path) != Release.HashFile(Assembly.GetExecutingAssembly().Location)))
          throw new Exception("Choose an empty game folder or your existing The Tenth Rift installation. Other files will not be replaced.");
      }
    }

    internal static void BeginDestination(string root)
    {
      root = Validate(root);
      CheckDestination(root);
      Directory.CreateDirectory(root);
      var claim = Path.Combine(root, ".ttr-installing.json");
      Release.SafePath(claim);
      // The claim is written only once, and only for a folder that is not yet an installation.
      // CreateNew fails if the file already exists, so two installers cannot both write it.
      // Flush(true) pushes the bytes to disk before returning.
      if (!File.Exists(claim) && !Recognized(root, false))
      {
        using var stream = new FileStream(claim, FileMode.CreateNew,
          FileAccess.Write, FileShare.None);
        var data = Encoding.UTF8.GetBytes(Release.Json.Serialize(
          new Dictionary<string, object?> { ["product"] = "TheTenthRiftPC",
          ["path"] = root }));
        stream.Write(data, 0, data.Length);
        stream.Flush(true);
      }
    }
  }
}
