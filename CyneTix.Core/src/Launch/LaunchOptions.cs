using System.Globalization;

namespace CyneTix.Core.Launch;

/// <summary>
/// How this copy of the tool was started.
/// </summary>
public sealed record LaunchOptions(bool Elevated, int LookbackDays)
{
  /// <summary>
  /// The look-backs offered, shortest first. The default is the middle one.
  /// </summary>
  public static IReadOnlyList<int> LookbackChoices { get; } = [7, 30, 90];

  /// <summary>
  /// Parse starts from this value without checking it against LookbackChoices, so it should stay
  /// one of them.
  /// </summary>
  public const int DefaultLookbackDays = 30;

  public static LaunchOptions Default { get; } = new(Elevated: false, DefaultLookbackDays);

  /// <summary>
  /// Parse the arguments this copy was started with.
  ///
  /// Unknown and unreadable values are ignored rather than rejected. Failing
  /// to start is the one outcome nobody wants from a tool they were meant to
  /// be able to re-run.
  /// </summary>
  public static LaunchOptions Parse(IReadOnlyList<string> args)
  {
    var elevated = false;
    var lookback = DefaultLookbackDays;

    for (var i = 0; i < args.Count; i++)
    {
      // Flags are matched case-insensitively, so "--Elevated" counts too.
      switch (args[i].ToLowerInvariant())
      {
        case "--elevated":
          elevated = true;
          break;

        case "--lookback":
          // The ++i consumes the next argument even when it is rejected, so a bad value is never
          // read again as a flag.
          if (i + 1 < args.Count
              && int.TryParse(args[++i], NumberStyles.None, CultureInfo.InvariantCulture, out var days)
              && LookbackChoices.Contains(days))
          {
            lookback = days;
          }
          break;
      }
    }

    return new LaunchOptions(elevated, lookback);
  }

  /// <summary>
  /// The argument string the elevated relaunch is started with. The one place
  /// it is written, so it and <see cref="Parse"/> cannot disagree about how
  /// the invariant-culture number is handled.
  /// </summary>
  public string ToElevatedArguments()
  {
    // Written with the invariant culture so that Parse, which also reads invariant digits, always
    // gets back the same number.
    return "--elevated --lookback " + LookbackDays.ToString(CultureInfo.InvariantCulture);
  }
}
