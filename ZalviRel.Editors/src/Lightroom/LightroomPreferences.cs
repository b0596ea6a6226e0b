using System.Diagnostics;

namespace ZalviRel.Editors.Lightroom;

/// <summary>
/// Lightroom's own preferences, as the defaults store on macOS keeps them, read and written with
/// the defaults tool.
/// </summary>
internal static class LightroomPreferences
{
  /// <summary>Where Lightroom keeps its preferences.</summary>
  internal const string Domain = "com.adobe.LightroomClassicCC7";

  /// <summary>The prompt Lightroom shows before it relaunches for another library.</summary>
  internal const string RelaunchPrompt = "AgLibrary_relaunchLightroomForNewLibrary";

  private const string PromptsKey = "doNotShowPrompts";

  /// <summary>
  /// The comma-separated identifiers of the prompts not to show, with the prompt added. Every
  /// identifier is followed by a comma, and those already there keep their order.
  /// </summary>
  internal static string? WithPrompt(string? stored, string prompt)
  {
    // Empty entries are dropped, so a trailing comma or a null store gives no blank identifier.
    // For example, "a,b," with c gives "a,b,c,".
    List<string> prompts = (stored ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries).ToList();
    // Ordinal matching keeps the prompt from being added twice while other identifiers keep their
    // case.
    if (!prompts.Contains(prompt, StringComparer.Ordinal))
    {
      prompts.Add(prompt);
    }

    // A non-null string is always returned, so desired is never null when it is written below.
    return string.Concat(prompts.Select(entry => entry + ","));
  }

  /// <summary>
  /// Makes Lightroom relaunch for another library without asking, and reports whether anything
  /// had to be written.
  /// </summary>
  internal static bool DisableRelaunchPrompt()
  {
    // A missing key or a failed read gives null, and it is then compared the same way as an empty
    // list.
    var stored = Defaults("read", Domain, PromptsKey);
    var desired = WithPrompt(stored, RelaunchPrompt);
    var verb = Defaults("read", Domain, RelaunchPrompt);
    // Nothing is written when both values already hold, so running this again does no extra
    // writes.
    if (desired == stored && verb == "relaunch")
    {
      return false;
    }

    // The relaunch answer is written before the prompt is suppressed, so the prompt is never
    // hidden while no answer is stored.
    Defaults("write", Domain, RelaunchPrompt, "-string", "relaunch");
    Defaults("write", Domain, PromptsKey, "-string", desired!);
    return true;
  }

  private static string? Defaults(params string[] arguments)
  {
    var start = new ProcessStartInfo("/usr/bin/defaults") { RedirectStandardOutput = true, RedirectStandardError = true };
    foreach (var argument in arguments)
    {
      start.ArgumentList.Add(argument);
    }

    using var process = Process.Start(start)!;
    var output = process.StandardOutput.ReadToEnd().Trim();
    process.WaitForExit();
    // A non-zero exit, as when the key is missing, gives null rather than the error output, since
    // standard error is captured and never read.
    return process.ExitCode == 0 ? output : null;
  }
}
