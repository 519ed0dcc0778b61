/*
 * Maps VelocitySetting to integer codes. 0 and 2 are the two voltages, any other integer reads as
 * Automatic, and any other setting writes as -1.
 */
namespace RobotControl {

  public class VelocitySettingHelper {
    public static VelocitySetting FromInt(int value) {
      switch (value) {
      case 0: return VelocitySetting.Voltage24V;
      case 2: return VelocitySetting.Voltage48V;
      default: return VelocitySetting.Automatic;
      }
    }
    
    public static int ToInt(VelocitySetting value) {
      switch (value) {
      case VelocitySetting.Voltage24V: return 0;
      case VelocitySetting.Voltage48V: return 2;
      default: return -1;
      }
    }
  }
}
