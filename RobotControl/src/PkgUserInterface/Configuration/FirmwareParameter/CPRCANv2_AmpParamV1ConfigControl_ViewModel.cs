/*
 * Holds the editable state of one amplifier module's firmware parameters for a WPF screen and
 * keeps the screen informed of every change through PropertyChanged. SetFromParameters copies a
 * loaded parameter set into the properties. Each property setter raises notifications, including
 * those for derived display values. ToAmpParameterSet then builds a fresh parameter set from the
 * current state, reusing the CAN id and firmware version captured at load time. Tick values for
 * referencing offset, sine motion, maximum lag and encoder error detection are also exposed in
 * user units through GearScale. The four raw current values are also exposed as milliampere text
 * through CurrentScale and CurrentOffset. Changing a scale or offset re-notifies every value
 * derived from it. Three reference-motion flags collapse into one index, and the raw microstepping
 * value is stored as the inverted index 8 - value.
 */
using System.ComponentModel;
using System.Windows;
using RobotControl.Hardware.AmpParameter;
using static RobotControl.Hardware.HardwareProtocol;

namespace RobotControl.PkgUserInterface.Configuration.FirmwareParameter {
   /// <summary>
   ///   View model for the amplifier parameter configuration control.
   /// </summary>
   public class CPRCANv2_AmpParamV1ConfigControl_ViewModel : INotifyPropertyChanged {
      #region PUBLIC METHODS

      /// <summary>
      ///   Sets the internal state from the given parameter set.
      /// </summary>
      /// <param name="parameterSet">The set of parameters to take the state from.</param>
      public void SetFromParameters(AmpParameterSet parameterSet) {
         // The CAN id and version parts go straight into fields without notification, because no
         // bound property exposes them. Only ToAmpParameterSet reads them back to identify the
         // module. If it runs before any load, it uses id 0 and version 0.0.0.
         m_canID = parameterSet.canId;
         (m_firmwareVersionMajor, m_firmwareVersionMinor, m_firmwareVersionPatch) =
               parameterSet.fw_versionV1;
         // The hex format pads to at least two digits, so id 5 shows as "0x05" and id 300 as
         // "0x12C".
         CANIDStr = $"0x{parameterSet.canId:X2}";
         // Setting the raw currents through their properties also raises the matching milliampere
         // text notifications. The text uses whatever CurrentScale and CurrentOffset hold at this
         // moment.
         CSIdle = parameterSet.csIdle;
         CSLoad = parameterSet.csLoad;
         CSRef = parameterSet.csRef;
         CSStart = parameterSet.csStart;
         EncoderErrorDetection = parameterSet.encErrorDetection;
         EndSwitchRising = parameterSet.endSwitchRising;
         (int firmwareVersionMajor, int firmwareVersionMinor, int firmwareVersionPatch) = parameterSet.fw_versionV1;
         // A negative patch number is left out of the text, so (2, 3, -1) shows as "2.3" while (2,
         // 3, 0) shows as "2.3.0".
         if (firmwareVersionPatch >= 0) {
            FirmwareVersion = $"{firmwareVersionMajor}.{firmwareVersionMinor}.{firmwareVersionPatch}";
         }
         else {
            FirmwareVersion = $"{firmwareVersionMajor}.{firmwareVersionMinor}";
         }
         // These values pass through unchanged in the firmware's own raw units; none of them gets
         // a unit or milliampere conversion here.
         ComTimeOut = parameterSet.comTimeOut;
         MaxCurrent = parameterSet.maxCurrent;
         // Setting MaxLag also notifies MaxLagUnits; with GearScale still 0 that view reads 0.0
         // until a scale is set.
         MaxLag = parameterSet.maxLag;
         MinSupplyVoltage = parameterSet.minSupplyVoltage;
         MaxTemperature = parameterSet.maxTemp;
         // The gains arrive as float and are widened to double, which keeps every float value
         // exactly.
         PositionP = parameterSet.posP;
         PositionI = parameterSet.posI;
         PositionD = parameterSet.posD;
         PositionAWU = parameterSet.posAWU;
         // Setting the tick value also notifies ReferencingOffsetUnits, which divides by the
         // current GearScale.
         ReferencingOffsetTicks = parameterSet.offset;
         RefFromBothSides = parameterSet.refFromBothSides;
         RefSpeed = parameterSet.refSpeed;
         RefSpeedSlow = parameterSet.refSpeedSlow;
         SGThreshold = parameterSet.sgThreshold;
         // SinusMotionTicks below also notifies SinusMotionUnits, so the units view follows the
         // loaded tick count.
         SinusMaxCycles = parameterSet.sinusRefMaxCycles;
         SinusMotionTicks = parameterSet.sinusRefTics;
         StartArea = parameterSet.startArea;
         StopOnEndSwitch = parameterSet.stopOnEndSwitch;
         SwapEncoderDirection = parameterSet.swapEncDir;
         UseEncoder = parameterSet.encoder;
         UseIndexAsRef = parameterSet.useIndexAsRef;
         UseIniAndIndexAsRef = parameterSet.useIniAndIndexAsRef;
         SlowMotionConfig = parameterSet.slowMotionConfig;
         // The flags are tested in a fixed order, so when several are set the first wins:
         // refStraight gives 1, else refHalf gives 2, else refSinus gives 3. When none is set the
         // index is 0.
         if (parameterSet.refStraight) {
            RefMotionIndex = 1;
         }
         else if (parameterSet.refHalf) {
            RefMotionIndex = 2;
         }
         else if (parameterSet.refSinus) {
            RefMotionIndex = 3;
         }
         else {
            RefMotionIndex = 0;
         }

         // A raw value v in 0..8 becomes index 8 - v, for example 2 becomes 6. Any value outside
         // 0..8 falls to the default branch and becomes 8, the same as 0, so such a value is
         // written back as 0.
         switch (parameterSet.microstepping) {
            case 0:
            default:
               MicroSteppingIndex = 8;
               break;
            case 1:
               MicroSteppingIndex = 7;
               break;
            case 2:
               MicroSteppingIndex = 6;
               break;
            case 3:
               MicroSteppingIndex = 5;
               break;
            case 4:
               MicroSteppingIndex = 4;
               break;
            case 5:
               MicroSteppingIndex = 3;
               break;
            case 6:
               MicroSteppingIndex = 2;
               break;
            case 7:
               MicroSteppingIndex = 1;
               break;
            case 8:
               MicroSteppingIndex = 0;
               break;
         }
      }

      /// <summary>
      ///   Converts to an AmpParameterSet.
      /// </summary>
      /// <returns>The AmpParameterSet.</returns>
      public AmpParameterSet ToAmpParameterSet() {
         // The new set is created for the CAN id and version stored by SetFromParameters. Every
         // field assigned below overwrites what the factory put there. Any field not assigned
         // keeps the factory's value.
         AmpParameterSet retVal = AmpParameterSet.CreateParametersV1Set(
               m_canID,
               new ModuleIdentifier(
                     m_canID,
                     m_firmwareVersionMajor,
                     m_firmwareVersionMinor,
                     m_firmwareVersionPatch));

         retVal.csIdle = CSIdle;
         retVal.csLoad = CSLoad;
         retVal.csRef = CSRef;
         retVal.csStart = CSStart;
         retVal.encErrorDetection = EncoderErrorDetection;
         retVal.endSwitchRising = EndSwitchRising;
         // Raw values are copied back exactly as held. The unit and milliampere views only ever
         // change these through their tick or raw backing fields.
         retVal.comTimeOut = ComTimeOut;
         retVal.maxCurrent = MaxCurrent;
         retVal.maxLag = MaxLag;
         retVal.minSupplyVoltage = MinSupplyVoltage;
         retVal.maxTemp = MaxTemperature;
         // The gains are held as double for editing and narrowed to float here. Digits beyond
         // float precision are lost, so 0.1 becomes the nearest float to 0.1.
         retVal.posP = (float)PositionP;
         retVal.posI = (float)PositionI;
         retVal.posD = (float)PositionD;
         retVal.posAWU = (float)PositionAWU;
         // The offset is written in ticks, so any edit made in units has already been truncated to
         // whole ticks by the units setter.
         retVal.offset = ReferencingOffsetTicks;
         retVal.refFromBothSides = RefFromBothSides;
         retVal.refSpeed = RefSpeed;
         retVal.refSpeedSlow = RefSpeedSlow;
         retVal.sgThreshold = SGThreshold;
         retVal.sinusRefMaxCycles = SinusMaxCycles;
         retVal.sinusRefTics = SinusMotionTicks;
         retVal.startArea = StartArea;
         retVal.stopOnEndSwitch = StopOnEndSwitch;
         retVal.swapEncDir = SwapEncoderDirection;
         retVal.encoder = UseEncoder;
         retVal.useIndexAsRef = UseIndexAsRef;
         retVal.useIniAndIndexAsRef = UseIniAndIndexAsRef;
         retVal.slowMotionConfig = SlowMotionConfig;
         // Only the flag for the chosen index is set to true; the other flags are left as the
         // factory made them. Index 0, or any value outside 0..3, sets no flag at all.
         switch (RefMotionIndex) {
            case 0:
               break;
            case 1:
               retVal.refStraight = true;
               break;
            case 2:
               retVal.refHalf = true;
               break;
            case 3:
               retVal.refSinus = true;
               break;
         }
         // This reverses the load mapping: index i in 0..8 writes microstepping 8 - i, so index 6
         // writes 2. An index outside 0..8 writes nothing and leaves the factory value.
         switch (MicroSteppingIndex) {
            case 0:
               retVal.microstepping = 8;
               break;
            case 1:
               retVal.microstepping = 7;
               break;
            case 2:
               retVal.microstepping = 6;
               break;
            case 3:
               retVal.microstepping = 5;
               break;
            case 4:
               retVal.microstepping = 4;
               break;
            case 5:
               retVal.microstepping = 3;
               break;
            case 6:
               retVal.microstepping = 2;
               break;
            case 7:
               retVal.microstepping = 1;
               break;
            case 8:
               retVal.microstepping = 0;
               break;
         }
         return retVal;
      }

      #endregion PUBLIC METHODS

      #region PUBLIC PROPERTIES

      /// <summary>
      ///   Gets or sets the visibility of the advanced settings part of the control.
      /// </summary>
      public Visibility VisibilityAdvanced {
         get => m_visibilityAdvanced;
         set {
            // Notifying only on a real change avoids redundant updates when a binding writes back
            // the same value. Every setter in this class follows this pattern.
            if (m_visibilityAdvanced != value) {
               m_visibilityAdvanced = value;
               PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(VisibilityAdvanced)));
            }
         }
      }

      /// <summary>
      ///   Gets or sets the visibility of the developer settings part of the control.
      /// </summary>
      public Visibility VisibilityAll {
         get => m_visibilityAll;
         set {
            if (m_visibilityAll != value) {
               m_visibilityAll = value;
               PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(VisibilityAll)));
            }
         }
      }

      /// <summary>
      /// Gets or sets the units string.
      /// </summary>
      public string UnitsString {
         // The text defaults to "units" and is only stored and notified; no conversion in this
         // class reads it.
         get => m_units;
         set {
            if (m_units != value) {
               m_units = value;
               PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(UnitsString)));
            }
         }
      }

      /// <summary>
      /// Gets or sets the gear scale for converting ticks to units.
      /// </summary>
      public double GearScale {
         get => m_gearScale;
         set {
            // GearScale is ticks per unit, and a units value is ticks / GearScale. The stored tick
            // values do not change here, but their unit views do, so all four are re-notified. For
            // example, an offset of 2000 ticks shows as 20 at scale 100 and as 40 at scale 50.
            if (m_gearScale != value) {
               m_gearScale = value;
               PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(GearScale)));
               PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ReferencingOffsetUnits)));
               PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SinusMotionUnits)));
               PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(MaxLagUnits)));
               PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(EncoderErrorDetectionUnits)));
            }
         }
      }

      /// <summary>
      /// Gets or sets if the scales have been set.
      /// </summary>
      public bool IsGearScalesSet {
         get => m_isGearScaleSet;
         set {
            // The flag is only stored and notified here. The unit getters guard against a zero
            // GearScale on their own and do not consult it.
            if (m_isGearScaleSet != value) {
               m_isGearScaleSet = value;
               PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsGearScalesSet)));
            }
         }
      }

      /// <summary>
      /// Gets or sets the scale for calculating the current from the raw value in ticks.
      /// </summary>
      public double CurrentScale {
         get => m_currentScale;
         set {
            // A milliampere value is computed as raw * CurrentScale + CurrentOffset; raw 50 with
            // scale 20 and offset 100 gives 1100. Changing the scale re-notifies all four current
            // texts. With the default scale 1.0 and offset 0, the text shows the raw number.
            if (m_currentScale != value) {
               m_currentScale = value;
               PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CurrentScale)));
               PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CSLoadAmpsStr)));
               PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CSStartAmpsStr)));
               PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CSIdleAmpsStr)));
               PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CSRefAmpsStr)));
            }
         }
      }
      /// <summary>
      /// Gets or sets the offset for calculating the current from the raw value in ticks.
      /// </summary>
      public double CurrentOffset {
         get => m_currentOffset;
         set {
            // The offset enters the same formula as the scale, so its change re-notifies the same
            // four current texts.
            if (m_currentOffset != value) {
               m_currentOffset = value;
               PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CurrentOffset)));
               PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CSLoadAmpsStr)));
               PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CSStartAmpsStr)));
               PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CSIdleAmpsStr)));
               PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CSRefAmpsStr)));
            }
         }
      }

      /// <summary>
      ///   Gets or sets the CAN ID as a hex string.
      /// </summary>
      public string CANIDStr {
         get => m_canIDStr;
         set {
            // This string is display text only. ToAmpParameterSet uses the id captured at load
            // time, so editing this text never changes the id written back. It shows "n/a" until a
            // set is loaded.
            if (m_canIDStr != value) {
               m_canIDStr = value;
               PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CANIDStr)));
            }
         }
      }

      /// <summary>
      ///   Gets or sets the firmware version as a string.
      /// </summary>
      public string FirmwareVersion {
         get => m_firmwareVersion;
         set {
            // Display text only, built in SetFromParameters; the version written back comes from
            // the captured version fields, not from this string.
            if (m_firmwareVersion != value) {
               m_firmwareVersion = value;
               PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(FirmwareVersion)));
            }
         }
      }

      /// <summary>
      ///   Gets or sets if to use an encoder.
      /// </summary>
      public bool UseEncoder {
         get => m_useEncoder;
         set {
            if (m_useEncoder != value) {
               m_useEncoder = value;
               PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(UseEncoder)));
            }
         }
      }

      /// <summary>
      ///   Gets or sets if to swap the encoder direction.
      /// </summary>
      public bool SwapEncoderDirection {
         get => m_swapEncoderDirection;
         set {
            if (m_swapEncoderDirection != value) {
               m_swapEncoderDirection = value;
               PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SwapEncoderDirection)));
            }
         }
      }

      /// <summary>
      ///   Gets or sets if to use the encoder index as reference.
      /// </summary>
      public bool UseIndexAsRef {
         get => m_useIndexAsRef;
         set {
            if (m_useIndexAsRef != value) {
               m_useIndexAsRef = value;
               PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(UseIndexAsRef)));
            }
         }
      }

      /// <summary>
      ///   Gets or sets if to use the ini switch and the index as reference.
      /// </summary>
      public bool UseIniAndIndexAsRef {
         get => m_useIniAndIndexAsRef;
         set {
            if (m_useIniAndIndexAsRef != value) {
               m_useIniAndIndexAsRef = value;
               PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(UseIniAndIndexAsRef)));
            }
         }
      }

      /// <summary>
      ///   Gets or sets if the end switch is rising.
      /// </summary>
      public bool EndSwitchRising {
         get => m_endSwitchRising;
         set {
            if (m_endSwitchRising != value) {
               m_endSwitchRising = value;
               PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(EndSwitchRising)));
            }
         }
      }

      /// <summary>
      ///   Gets or sets if to stop motion on an end switch.
      /// </summary>
      public bool StopOnEndSwitch {
         get => m_stopOnEndSwitch;
         set {
            if (m_stopOnEndSwitch != value) {
               m_stopOnEndSwitch = value;
               PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(StopOnEndSwitch)));
            }
         }
      }

      /// <summary>
      ///   Gets or sets the referencing offset in ticks.
      /// </summary>
      public int ReferencingOffsetTicks {
         get => m_referencingOffset;
         set {
            // Setting ticks also raises the units notification, because the units value is derived
            // from the same field.
            if (m_referencingOffset != value) {
               m_referencingOffset = value;
               PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ReferencingOffsetTicks)));
               PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ReferencingOffsetUnits)));
            }
         }
      }

      /// <summary>
      ///   Gets or sets the referencing offset in units.
      /// </summary>
      public double ReferencingOffsetUnits {
         // The units value is ticks divided by GearScale, so 2000 ticks at scale 100 read 20.0. A
         // zero scale reads 0.0 instead of dividing, which would give infinity or NaN.
         get => (m_gearScale != 0.0 ? (double)m_referencingOffset / m_gearScale : 0.0);
         set {
            // Units are multiplied by the scale and cast to int, which truncates toward zero:
            // 20.57 at scale 100 stores 2057, and 0.019 stores 1. With GearScale 0, every input
            // stores 0 ticks. Both notifications let the screen show the truncated result.
            int numTicks = (int)(value * m_gearScale);
            if (m_referencingOffset != numTicks) {
               m_referencingOffset = numTicks;
               PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ReferencingOffsetTicks)));
               PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ReferencingOffsetUnits)));
            }
         }
      }

      /// <summary>
      ///   Gets or sets reference search speed.
      /// </summary>
      public int RefSpeed {
         get => m_refSpeed;
         set {
            if (m_refSpeed != value) {
               m_refSpeed = value;
               PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(RefSpeed)));
            }
         }
      }

      /// <summary>
      ///   Gets or sets the slow reference search speed.
      /// </summary>
      public int RefSpeedSlow {
         get => m_refSpeedSlow;
         set {
            if (m_refSpeedSlow != value) {
               m_refSpeedSlow = value;
               PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(RefSpeedSlow)));
            }
         }
      }

      /// <summary>
      ///   Gets or sets if referencing from both sides is to be done.
      /// </summary>
      public bool RefFromBothSides {
         get => m_refFromBothSides;
         set {
            if (m_refFromBothSides != value) {
               m_refFromBothSides = value;
               PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(RefFromBothSides)));
            }
         }
      }

      /// <summary>
      ///   Gets or sets which type of reference motion.
      /// </summary>
      public int RefMotionIndex {
         // The index picks the reference motion as in SetFromParameters: 1 straight, 2 half, 3
         // sine, 0 none of the three flags. The setter accepts any integer.
         get => m_refMotionIndex;
         set {
            if (m_refMotionIndex != value) {
               m_refMotionIndex = value;
               PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(RefMotionIndex)));
            }
         }
      }

      /// <summary>
      ///   Gets or sets the with of the sine motion.
      /// </summary>
      public int SinusMotionTicks {
         get => m_sinusMotion;
         set {
            // Changing the tick count also notifies SinusMotionUnits, which is derived from the
            // same field.
            if (m_sinusMotion != value) {
               m_sinusMotion = value;
               PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SinusMotionTicks)));
               PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SinusMotionUnits)));
            }
         }
      }
      /// <summary>
      ///   Gets or sets the Sinus Motion in Units.
      /// </summary>
      public double SinusMotionUnits {
         // This follows the same ticks / GearScale rule and the same 0.0 guard for a zero scale as
         // ReferencingOffsetUnits.
         get => (m_gearScale != 0.0 ? (double)m_sinusMotion / m_gearScale : 0.0);
         set {
            // The stored int is compared with the unrounded product, so a fractional product
            // always counts as a change. For example, 150 ticks with 1.505 units at scale 100
            // gives 150.5 and still notifies. In that case the field is stored as 150 again.
            double ticks = value * m_gearScale;
            if (m_sinusMotion != ticks) {
               m_sinusMotion = (int)ticks;
               PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SinusMotionTicks)));
               PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SinusMotionUnits)));
            }
         }
      }

      /// <summary>
      ///   Gets or sets the maximum number of cycles for the Sinus Reference.
      /// </summary>
      public int SinusMaxCycles {
         get => m_sinusMaxCycles;
         set {
            if (m_sinusMaxCycles != value) {
               m_sinusMaxCycles = value;
               PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SinusMaxCycles)));
            }
         }
      }

      /// <summary>
      ///   Gets or sets the current limit of load.
      /// </summary>
      public int CSLoad {
         get => m_csLoad;
         set {
            // The matching milliampere text is computed on each read from m_csLoad * CurrentScale
            // + CurrentOffset and formatted through App.LoadString. Its setter is empty, so only
            // changes to this raw value or to the scale or offset alter it.
            if (m_csLoad != value) {
               m_csLoad = value;
               PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CSLoad)));
               PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CSLoadAmpsStr)));
            }
         }
      }

      /// <summary>
      ///   Gets or sets the current limit of starting.
      /// </summary>
      public int CSStart {
         get => m_csStart;
         set {
            // The start current works the same way: the raw value is stored and CSStartAmpsStr,
            // computed on read, is re-notified.
            if (m_csStart != value) {
               m_csStart = value;
               PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CSStart)));
               PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CSStartAmpsStr)));
            }
         }
      }

      /// <summary>
      ///   Gets or sets the current limit of idle.
      /// </summary>
      public int CSIdle {
         get => m_csIdle;
         set {
            // The idle current works the same way: its raw value feeds CSIdleAmpsStr through the
            // shared scale and offset.
            if (m_csIdle != value) {
               m_csIdle = value;
               PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CSIdle)));
               PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CSIdleAmpsStr)));
            }
         }
      }

      /// <summary>
      ///   Gets or sets the current limit of reference motion.
      /// </summary>
      public int CSRef {
         get => m_csRef;
         set {
            // The reference current works the same way: its raw value feeds CSRefAmpsStr through
            // the shared scale and offset.
            if (m_csRef != value) {
               m_csRef = value;
               PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CSRef)));
               PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CSRefAmpsStr)));
            }
         }
      }

      /// <summary>
      ///   Gets or sets the current for load translated to milliampere.
      /// </summary>
      public string CSLoadAmpsStr { get => App.LoadString("AmpParamCfgV1_caMilliAmps", m_csLoad * m_currentScale + m_currentOffset); set { } }

      /// <summary>
      ///   Gets or sets the current for start translated to milliampere.
      /// </summary>
      public string CSStartAmpsStr { get => App.LoadString("AmpParamCfgV1_caMilliAmps", m_csStart * m_currentScale + m_currentOffset); set { } }

      /// <summary>
      ///   Gets or sets the current for idle translated to milliampere.
      ///</summary>
      public string CSIdleAmpsStr { get => App.LoadString("AmpParamCfgV1_caMilliAmps", m_csIdle * m_currentScale + m_currentOffset); set { } }

      /// <summary>
      ///   Gets or sets the current for reference motion translated to milliampere.
      /// </summary>
      public string CSRefAmpsStr { get => App.LoadString("AmpParamCfgV1_caMilliAmps", m_csRef * m_currentScale + m_currentOffset); set { } }

      /// <summary>
      ///   Gets or sets the maximum current.
      /// </summary>
      public int MaxCurrent {
         get => m_maxCurrent;
         set {
            // Unlike the four current values above, this raw value gets no milliampere text and is
            // written back unchanged.
            if (m_maxCurrent != value) {
               m_maxCurrent = value;
               PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(MaxCurrent)));
            }
         }
      }

      /// <summary>
      ///   Gets or sets the communication timeout.
      /// </summary>
      public int ComTimeOut {
         get => m_comTimeOut;
         set {
            if (m_comTimeOut != value) {
               m_comTimeOut = value;
               PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ComTimeOut)));
            }
         }
      }

      /// <summary>
      ///   Gets or sets the maximum lag.
      /// </summary>
      public int MaxLag {
         get => m_maxLag;
         set {
            // The raw lag is in ticks; its units view is re-notified because it divides this same
            // field by GearScale.
            if (m_maxLag != value) {
               m_maxLag = value;
               PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(MaxLag)));
               PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(MaxLagUnits)));
            }
         }
      }

      /// <summary>
      ///   Gets or sets the maximum lag in units.
      /// </summary>
      public double MaxLagUnits {
         // This uses the same ticks / GearScale rule as the other unit views: 500 ticks at scale
         // 100 read 5.0, and a zero scale reads 0.0.
         get => (m_gearScale != 0.0 ? (double)m_maxLag / m_gearScale : 0.0);
         set {
            // Truncation toward zero means 4.999 units at scale 100 store 499 ticks. Notification
            // happens only when the truncated tick count differs.
            int numTicks = (int)(value * m_gearScale);
            if (m_maxLag != numTicks) {
               m_maxLag = numTicks;
               PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(MaxLag)));
               PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(MaxLagUnits)));
            }
         }
      }

      /// <summary>
      ///   Gets or sets the encoder error detection.
      /// </summary>
      public int EncoderErrorDetection {
         get => m_encoderErrorDetection;
         set {
            // The detection value is held in ticks and converted to units the same way as MaxLag.
            if (m_encoderErrorDetection != value) {
               m_encoderErrorDetection = value;
               PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(EncoderErrorDetection)));
               PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(EncoderErrorDetectionUnits)));
            }
         }
      }

      /// <summary>
      ///   Gets or sets the encoder error detection in units.
      /// </summary>
      public double EncoderErrorDetectionUnits {
         // This is the same ticks / GearScale conversion, with 0.0 for a zero scale.
         get => (m_gearScale != 0.0 ? (double)m_encoderErrorDetection / m_gearScale : 0.0);
         set {
            // This uses the same truncating int cast as the other unit setters, so sub-tick
            // fractions are dropped before the comparison.
            int numTicks = (int)(value * m_gearScale);
            if (m_encoderErrorDetection != numTicks) {
               m_encoderErrorDetection = numTicks;
               PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(EncoderErrorDetection)));
               PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(EncoderErrorDetectionUnits)));
            }
         }
      }

      /// <summary>
      ///   Gets or sets the minimum supply voltage.
      /// </summary>
      public int MinSupplyVoltage {
         get => m_minSupplyVoltage;
         set {
            if (m_minSupplyVoltage != value) {
               m_minSupplyVoltage = value;
               PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(MinSupplyVoltage)));
            }
         }
      }

      /// <summary>
      ///   Gets or sets the maximum temperature.
      /// </summary>
      public int MaxTemperature {
         get => m_maxTemperature;
         set {
            if (m_maxTemperature != value) {
               m_maxTemperature = value;
               PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(MaxTemperature)));
            }
         }
      }

      /// <summary>
      ///   Gets or sets the P of PID.
      /// </summary>
      public double PositionP {
         get => m_positionP;
         set {
            // The gain is held as double for binding. ToAmpParameterSet narrows it to float.
            if (m_positionP != value) {
               m_positionP = value;
               PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(PositionP)));
            }
         }
      }

      /// <summary>
      ///   Gets or sets the I of PID.
      /// </summary>
      public double PositionI {
         get => m_positionI;
         set {
            if (m_positionI != value) {
               m_positionI = value;
               PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(PositionI)));
            }
         }
      }

      /// <summary>
      ///   Gets or sets the D of PID.
      /// </summary>
      public double PositionD {
         // The D gain is read from and written to m_positionD, its backing field.
         get => m_positionD;
         set {
            if (m_positionD != value) {
               m_positionD = value;
               PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(PositionD)));
            }
         }
      }

      /// <summary>
      ///   Gets or sets the AWU of PID.
      /// </summary>
      public double PositionAWU {
         get => m_positionAWU;
         set {
            if (m_positionAWU != value) {
               m_positionAWU = value;
               PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(PositionAWU)));
            }
         }
      }

      /// <summary>
      ///   Gets or sets the start area.
      /// </summary>
      public int StartArea {
         get => m_startArea;
         set {
            if (m_startArea != value) {
               m_startArea = value;
               PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(StartArea)));
            }
         }
      }

      /// <summary>
      ///   Gets or sets the threshold for Stallguard or Torquemode.
      /// </summary>
      public int SGThreshold {
         get => m_sgThreshold;
         set {
            if (m_sgThreshold != value) {
               m_sgThreshold = value;
               PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SGThreshold)));
            }
         }
      }

      /// <summary>
      ///   Gets or sets the microstepping index.
      /// </summary>
      public int MicroSteppingIndex {
         get => m_microSteppingIndex;
         set {
            // Index 0 stands for raw microstepping 8 and index 8 for raw 0. The setter accepts any
            // integer, but ToAmpParameterSet writes a value only for 0..8.
            if (m_microSteppingIndex != value) {
               m_microSteppingIndex = value;
               PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(MicroSteppingIndex)));
            }
         }
      }

      /// <summary>
      ///   Gets or sets the slow motion configuration.
      /// </summary>
      public int SlowMotionConfig {
         get => m_slowMotionConfig;
         set {
            // This value is passed through unchanged in both directions.
            if (m_slowMotionConfig != value) {
               m_slowMotionConfig = value;
               PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SlowMotionConfig)));
            }
         }
      }

      #endregion PUBLIC PROPERTIES

      #region PRIVATE FIELDS

      /// <summary>
      /// Both visibility fields start at the enum's default member, Visibility.Visible, until the
      /// screen sets them.
      /// </summary>
      private Visibility m_visibilityAdvanced;
      private Visibility m_visibilityAll;
      private string m_units = "units";
      /// <summary>
      /// The scale starts at 0, so every unit view reads 0.0 and every unit edit stores 0 ticks
      /// until GearScale is given a value.
      /// </summary>
      private double m_gearScale;
      /// <summary>
      /// This is the backing field of IsGearScalesSet and starts as false.
      /// </summary>
      public bool m_isGearScaleSet;
      /// <summary>
      /// A scale of 1.0 with offset 0 makes the milliampere texts show the raw values until real
      /// factors are set.
      /// </summary>
      private double m_currentScale = 1.0;
      private double m_currentOffset;
      /// <summary>
      /// The id and version parts are written only by SetFromParameters and read only by
      /// ToAmpParameterSet to identify the module.
      /// </summary>
      private int m_canID;
      private int m_firmwareVersionMajor;
      private int m_firmwareVersionMinor;
      private int m_firmwareVersionPatch;
      /// <summary>
      /// "n/a" is shown for the id and version until a parameter set is loaded.
      /// </summary>
      private string m_canIDStr = "n/a";
      private string m_firmwareVersion = "n/a";
      private bool m_useEncoder;
      private bool m_swapEncoderDirection;
      private bool m_useIndexAsRef;
      private bool m_useIniAndIndexAsRef;
      private bool m_endSwitchRising;
      private bool m_stopOnEndSwitch;
      private int m_referencingOffset;
      private int m_refSpeed;
      private int m_refSpeedSlow;
      private bool m_refFromBothSides;
      /// <summary>
      /// The reference-motion index starts at 0, which sets no reference flag when a set is built
      /// before any load.
      /// </summary>
      private int m_refMotionIndex;
      private int m_sinusMotion;
      private int m_sinusMaxCycles;
      private int m_csLoad;
      private int m_csStart;
      private int m_csIdle;
      private int m_csRef;
      private int m_maxCurrent;
      private int m_comTimeOut;
      private int m_maxLag;
      private int m_encoderErrorDetection;
      private int m_minSupplyVoltage;
      private int m_maxTemperature;
      private double m_positionP;
      private double m_positionI;
      private double m_positionD;
      private double m_positionAWU;
      private int m_startArea;
      private int m_sgThreshold;
      /// <summary>
      /// The microstepping index starts at 0, so a set built before any load gets raw microstepping
      /// 8.
      /// </summary>
      private int m_microSteppingIndex;
      private int m_slowMotionConfig;

      #endregion PRIVATE FIELDS

      #region INotifyPropertyChanged Members

      /// <summary>
      ///   PropertyChangedEventHandler.
      /// </summary>
      public event PropertyChangedEventHandler PropertyChanged;

      #endregion INotifyPropertyChanged Members
   }
}
