namespace RobotControl {

  /// <summary>
  /// Supply voltage the robot's velocities are set up for. The values are the numbers used in
  /// program headers, StartUp.xml and the controller messages (see VelocitySettingHelper);
  /// Automatic is negative.
  /// </summary>
  public enum VelocitySetting {
    Automatic = -1,
    Voltage24V = 0,
    Voltage48V = 2
  }
}
