/*
 * Extends GitInfo with a parsed build date and a release-branch check.
 */
using System;

using RobotControl.Git;

namespace RobotControl {
  public class GetGitInformation : GitInfo {
    public static DateTime BuildDate { get; } =
      DateTime.Parse(GitInfo.BuildDateStr);

    public static bool IsRelease => Branch == "release15";
  }
}
