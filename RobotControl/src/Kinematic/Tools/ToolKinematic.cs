/*
 * Turns a tool's XML description into a kinematic object that the display and motion code can
 * query. ToolKinematicFactory.Load reads the Motion attribute of the KINEMATIC child and picks one
 * of the ToolKinematic subclasses. It then calls that object's Init with the same element and a
 * base directory, logging any exception and still returning the partly filled object. Each
 * subclass keeps its model names relative and joins them with the base directory only in its CAD
 * properties, while Get3DFiles returns the relative names plus derived collision and material
 * names. GetPosition maps a 0 to 100 percent state onto the configured motion range, or to zero
 * for tools that do not move.
 */
using log4net;
using System;
using System.Globalization;
using System.Reflection;
using System.Xml;
using System.Collections.Generic;
using RobotControl.DataTypes;

namespace RobotControl.Kinematic.Tools
{
	namespace ToolKinematic
	{

		/// <summary>
		/// Tool with two fixed visual states and no travel: Init reads only the CAD element, taking
		/// one model for the standard state and one for the active state, and GetPosition always
		/// returns zero.
		/// </summary>
		public class Digital : ToolKinematic
		{
			private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

			/// <summary>
			/// Set first thing in Init and joined with the relative CAD names; the CAD properties
			/// only reach it once Init has stored a non-empty relative name.
			/// </summary>
			private string m_baseDir;

			/// <summary>
			/// Relative names exactly as written in the FileStandard and FileActive attributes;
			/// they stay null when the CAD element or the attribute is missing.
			/// </summary>
			private string m_cadFileStandardRelative = null;
			private string m_cadFileActiveRelative = null;

			/// <summary>
			/// Returns the 3D file for the tool in the "standard" state (e.g. gripper open) or null if not specified.
			/// </summary>
			public string CADFileStandard
			{
				get
				{
					if (!(String.IsNullOrEmpty(m_cadFileStandardRelative)))
					{
						// If the configured name is already an absolute path, Path.Combine returns
						// it unchanged and the base directory plays no part.
						return System.IO.Path.Combine(m_baseDir, m_cadFileStandardRelative);
					}
					else
					{
						return null;
					}
				}
			}

			/// <summary>
			/// Returns the 3D file for the tool in the "active" state (e.g. gripper closed) or null if not specified.
			/// </summary>
			public string CADFileActive
			{
				get
				{
					if (!(String.IsNullOrEmpty(m_cadFileActiveRelative)))
					{
						return System.IO.Path.Combine(m_baseDir, m_cadFileActiveRelative);
					}
					else
					{
						return null;
					}
				}
			}

			/// <summary>
			/// Reads only the CAD child. Missing FileStandard or FileActive attributes leave the
			/// names null. FlipMesh changes only when its value parses as true or false, in any
			/// letter case.
			/// </summary>
			public override void Init(XmlElement xmlBase, string baseDir)
			{
				m_baseDir = baseDir;

				//Read CAD configuration
				XmlElement CADElement = (XmlElement)xmlBase.SelectSingleNode("CAD");
				if (CADElement != null)
				{
					m_cadFileStandardRelative = CADElement.Attributes["FileStandard"]?.InnerText;
					m_cadFileActiveRelative = CADElement.Attributes["FileActive"]?.InnerText;

					string flipMeshText = CADElement.Attributes["FlipMesh"]?.InnerText;
					if (!String.IsNullOrEmpty(flipMeshText))
					{
						//If the attribute could not be parsed, keep the default( = false)
						if(Boolean.TryParse(flipMeshText, out bool parsedFlipMesh))
							base.FlipMesh = parsedFlipMesh;
					}
				}
				else
				{
					log.Warn("Could not find tool CAD configuration");
				}
			}

			/// <summary>
			/// No travel for this type, so every state maps to position zero.
			/// </summary>
			public override double GetPosition(double state)
			{
				return 0.0;
			}

			/// <summary>
			/// Collects the relative file names the tool needs. For a standard model gripper.obj it
			/// adds gripper.obj, gripperColl.obj and gripper.mtl; a name without .obj is returned
			/// unchanged by Replace, and the HashSet keeps it once.
			/// </summary>
			public override HashSet<string> Get3DFiles()
			{
				HashSet<string> fileList = new HashSet<string>();

				//Standard CAD (greyscale version with shadows)
				if (!string.IsNullOrEmpty(CADFileStandard))
				{
					fileList.Add(m_cadFileStandardRelative);
					fileList.Add(m_cadFileStandardRelative.Replace(".obj", "Coll.obj"));
					fileList.Add(m_cadFileStandardRelative.Replace(".obj", ".mtl"));
				}

				//Active CAD if different from CADFileStandard
				if (!String.IsNullOrEmpty(CADFileActive) && CADFileActive != CADFileStandard)
				{
					fileList.Add(m_cadFileActiveRelative);
					fileList.Add(m_cadFileActiveRelative.Replace(".obj", "Coll.obj"));
				}

				return fileList;
			}
		}


		/// <summary>
		/// Common contract for all tool types: Init must run before the CAD properties, GetPosition
		/// or Get3DFiles return configured values, and the factory calls it right after
		/// construction.
		/// </summary>
		public abstract class ToolKinematic
		{
			public abstract void Init(XmlElement xmlBase, string baseDir);

			/// <summary>
			/// Prepared for 5-DOF tools where two DOFs are automatically derived from this one.
			/// </summary>
			/// <param name="state">0-100 percent of max motion range</param>
			/// <returns>retuns absolute position in radian/millimetr</returns>
			public abstract double GetPosition(double state);

			/// <summary>
			/// Returns relative names, not joined with the base directory, and an empty set when no
			/// model is configured.
			/// </summary>
			public abstract HashSet<string> Get3DFiles();

			/// <summary>
			/// Whether or not the mesh needs to be flipped
			/// </summary>
			public bool FlipMesh { get; protected set; } = false;

		}

		/// <summary>
		/// Tool whose finger travels along one axis. Init reads the motion range and velocity from
		/// KINEMATIC, then the base and finger models and the finger display scale and offset from
		/// CAD.
		/// </summary>
		public class Linear : ToolKinematic
		{
			private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

			/// <summary>
			/// absolute path to the 3dmodel in m_baseDir and relative path in m_cadFileBaseRelative.
			/// </summary>
			private string m_baseDir;
			/// <summary>
			/// Public fields holding the relative names from FileBase and FileFinger; Get3DFiles
			/// returns these, and the CADFile properties are derived from them.
			/// </summary>
			public string m_cadFileBaseRelative = null;
			public string m_cadFileFingerRelative = null;

			/// <summary>
			/// Returns the 3D file for the base of the tool or null, if not specified.
			/// </summary>
			public string CADFileBase
			{
				get
				{
					if (!(String.IsNullOrEmpty(m_cadFileBaseRelative)))
					{
						return System.IO.Path.Combine(m_baseDir, m_cadFileBaseRelative);
					}
					else
					{
						return null;
					}
				}
			}

			/// <summary>
			/// Returns the 3D file for the finger of the tool or null, if not specified.
			/// </summary>
			public string CADFileFinger
			{
				get
				{
					if (!(String.IsNullOrEmpty(m_cadFileFingerRelative)))
					{
						return System.IO.Path.Combine(m_baseDir, m_cadFileFingerRelative);
					}
					else
					{
						return null;
					}
				}
			}

			/// <summary>
			/// This and FingerMotionOffset keep their defaults unless the CAD element has Scale or
			/// Offset attributes that parse as invariant-culture numbers.
			/// </summary>
			public double FingerMotionScale { get; private set; } = 0.2;

			public double FingerMotionOffset { get; private set; } = 45.0;

			/// <summary>
			/// These stay zero unless KINEMATIC supplies MotionVel, MotionMin and MotionMax; with
			/// both limits at zero, GetPosition returns zero for every state.
			/// </summary>
			public double MotionVelocity { get; private set; } = 0;
			public double MotionMin { get; private set; } = 0;
			public double MotionMax { get; private set; } = 0;

			/// <summary>
			/// Reads KINEMATIC first, then CAD. A missing KINEMATIC attribute passes null to
			/// Double.Parse, which throws, so the CAD part is never read and the factory logs the
			/// error. Values assigned before the throw stay set.
			/// </summary>
			public override void Init(XmlElement xmlBase, string baseDir)
			{
				m_baseDir = baseDir;

				//Read kinematic configuration
				XmlElement KinematicElement = (XmlElement)xmlBase.SelectSingleNode("KINEMATIC");
				if (KinematicElement != null)
				{
					// NumberStyles.Any with the invariant culture accepts a dot as the decimal
					// separator, as in 12.5, whatever the user's locale.
					MotionVelocity = Double.Parse(KinematicElement.Attributes["MotionVel"]?.InnerText, NumberStyles.Any, CultureInfo.InvariantCulture);
					MotionMin = Double.Parse(KinematicElement.Attributes["MotionMin"]?.InnerText, NumberStyles.Any, CultureInfo.InvariantCulture);
					MotionMax = Double.Parse(KinematicElement.Attributes["MotionMax"]?.InnerText, NumberStyles.Any, CultureInfo.InvariantCulture);
				}
				else
				{
					log.Warn("Could not find tool kinematic configuration");
				}

				//Read CAD configuration
				XmlElement CADElement = (XmlElement)xmlBase.SelectSingleNode("CAD");
				if (CADElement != null)
				{
					m_cadFileBaseRelative = CADElement.Attributes["FileBase"]?.InnerText;
					m_cadFileFingerRelative = CADElement.Attributes["FileFinger"]?.InnerText;

					string flipMeshText = CADElement.Attributes["FlipMesh"]?.InnerText;
					if (!String.IsNullOrEmpty(flipMeshText))
					{
						//If the attribute could not be parsed, keep the default( = false)
						if (Boolean.TryParse(flipMeshText, out bool parsedFlipMesh))
							base.FlipMesh = parsedFlipMesh;
					}

					string tmpFingerMotionScale = CADElement.Attributes["Scale"]?.InnerText;
					if (!String.IsNullOrEmpty(tmpFingerMotionScale))
					{
						if (Double.TryParse(tmpFingerMotionScale, NumberStyles.Any, CultureInfo.InvariantCulture, out double parsedFingerMotionScale))
							FingerMotionScale = parsedFingerMotionScale;
					}

					// Same pattern as Scale: an empty or unparsable Offset leaves the previous
					// value in place instead of throwing.
					string tmpFingerMotionOffset = CADElement.Attributes["Offset"]?.InnerText;
					if (!String.IsNullOrEmpty(tmpFingerMotionOffset))
					{
						if (Double.TryParse(tmpFingerMotionOffset, NumberStyles.Any, CultureInfo.InvariantCulture, out double parsedFingerMotionOffset))
							FingerMotionOffset = parsedFingerMotionOffset;
					}
				}
				else
				{
					log.Warn("Could not find tool CAD configuration");
				}
			}

			/// <summary>
			/// Gets the translation of the cube on the z-axis at the given state.
			/// </summary>
			/// <param name="state">0-100 percent of max motion range</param>
			/// <returns>the offset on the forward motion axis for the given percentage</returns>
			public override double GetPosition(double state)
			{
				// Linear interpolation over the range with no clamping. With MotionMin 10 and
				// MotionMax 50, state 25 gives 10 + 40 × 25 / 100 = 20, and state 150 gives 70; if
				// MotionMax is below MotionMin, the position falls as the state rises.
				double length = MotionMax - MotionMin;
				return MotionMin + length * state / 100;
			}

			/// <summary>
			/// Same scheme as the other tool types: the base model with its Coll and .mtl variants,
			/// and the finger model with its Coll variant only when it differs from the base.
			/// </summary>
			public override HashSet<string> Get3DFiles()
			{
				HashSet<string> fileList = new HashSet<string>();

				//Base
				if (!String.IsNullOrEmpty(CADFileBase))
				{
					fileList.Add(m_cadFileBaseRelative);
					fileList.Add(m_cadFileBaseRelative.Replace(".obj", "Coll.obj"));
					fileList.Add(m_cadFileBaseRelative.Replace(".obj", ".mtl"));
				}

				//Add the finger only if it is specified and differs from the base
				if (!String.IsNullOrEmpty(CADFileFinger) && CADFileFinger != CADFileBase)
				{
					fileList.Add(m_cadFileFingerRelative);
					fileList.Add(m_cadFileFingerRelative.Replace(".obj", "Coll.obj"));
				}

				return fileList;
			}

		}


		/// <summary>
		/// Tool whose finger turns about an axis. Init reads the range, velocity and rotation
		/// center offset from KINEMATIC, then the base and finger models from CAD.
		/// </summary>
		public class Rotational : ToolKinematic
		{
			private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

			private string m_baseDir;
			public string m_cadFileBaseRelative = null;
			public string m_cadFileFingerRelative = null;

			/// <summary>
			/// Its x, y and z are filled in place by Init from MotionOffsetX, MotionOffsetY and
			/// MotionOffsetZ; the field itself is never replaced.
			/// </summary>
			public readonly Vector3 RotationCenterOffset = new Vector3();

			/// <summary>
			/// Returns the 3D file for the base of the tool or null, if not specified.
			/// </summary>
			public string CADFileBase
			{
				get
				{
					if (!(String.IsNullOrEmpty(m_cadFileBaseRelative)))
					{
						return System.IO.Path.Combine(m_baseDir, m_cadFileBaseRelative);
					}
					else
					{
						return null;
					}
				}
			}

			/// <summary>
			/// Returns the 3D file for the finger or null, if not specified.
			/// </summary>
			public string CADFileFinger
			{
				get
				{
					if (!(String.IsNullOrEmpty(m_cadFileFingerRelative)))
					{
						return System.IO.Path.Combine(m_baseDir, m_cadFileFingerRelative);
					}
					else
					{
						return null;
					}
				}
			}

			public double MotionVelocity { get; private set; } = 0;
			public double MotionMin { get; private set; } = 0;
			public double MotionMax { get; private set; } = 0;

			/// <summary>
			/// Every attribute read here is required, including FlipMesh. A missing one throws
			/// NullReferenceException, which the factory catches and logs; whatever was read before
			/// that point stays set, and the rest keep their defaults.
			/// </summary>
			public override void Init(XmlElement xmlBase, string baseDir)
			{
				m_baseDir = baseDir;

				//Read kinematic configuration
				XmlElement KinematicElement = (XmlElement)xmlBase.SelectSingleNode("KINEMATIC");
				if (KinematicElement != null)
				{
					MotionVelocity = Double.Parse(KinematicElement.Attributes["MotionVel"].InnerText, NumberStyles.Any, CultureInfo.InvariantCulture);
					MotionMin = Double.Parse(KinematicElement.Attributes["MotionMin"].InnerText, NumberStyles.Any, CultureInfo.InvariantCulture);
					MotionMax = Double.Parse(KinematicElement.Attributes["MotionMax"].InnerText, NumberStyles.Any, CultureInfo.InvariantCulture);
					//offset of motion axis
					RotationCenterOffset.x = Single.Parse(KinematicElement.Attributes["MotionOffsetX"].InnerText, NumberStyles.Any, CultureInfo.InvariantCulture);
					RotationCenterOffset.y = Single.Parse(KinematicElement.Attributes["MotionOffsetY"].InnerText, NumberStyles.Any, CultureInfo.InvariantCulture);
					RotationCenterOffset.z = Single.Parse(KinematicElement.Attributes["MotionOffsetZ"].InnerText, NumberStyles.Any, CultureInfo.InvariantCulture);

				}
				else
				{
					log.Warn("Could not find tool kinematic configuration");
				}

				//Read CAD configuration
				XmlElement CADElement = (XmlElement)xmlBase.SelectSingleNode("CAD");
				if (CADElement != null)
				{
					m_cadFileBaseRelative = CADElement.Attributes["FileBase"].InnerText;
					m_cadFileFingerRelative = CADElement.Attributes["FileFinger"].InnerText;

					string flipMeshText = CADElement.Attributes["FlipMesh"].InnerText;
					if (!String.IsNullOrEmpty(flipMeshText))
					{
						//If the attribute could not be parsed, keep the default( = false)
						if (Boolean.TryParse(flipMeshText, out bool parsedFlipMesh))
							base.FlipMesh = parsedFlipMesh;
					}
				}
				else
				{
					log.Warn("Could not find tool CAD configuration");
				}
			}

			/// <param name="state">0-100 percent of max motion range</param>
			/// <returns>rotates off the z-axis at a given percentage</returns>
			public override double GetPosition(double state)
			{
				// Same interpolation as the linear tool, giving an angle in the configured unit:
				// MotionMin 0 and MotionMax 90 with state 50 yield 45.
				double length = MotionMax - MotionMin;
				return MotionMin + length * state / 100;
			}

			/// <summary>
			/// Base model with its Coll and .mtl variants, plus the finger model and its Coll
			/// variant when it resolves to a different path than the base.
			/// </summary>
			public override HashSet<string> Get3DFiles()
			{
				HashSet<string> fileList = new HashSet<string>();

				//Base
				if (!String.IsNullOrEmpty(CADFileBase))
				{
					fileList.Add(m_cadFileBaseRelative);
					fileList.Add(m_cadFileBaseRelative.Replace(".obj", "Coll.obj"));
					fileList.Add(m_cadFileBaseRelative.Replace(".obj", ".mtl"));
				}

				//Add the finger only if it is specified and differs from the base
				if (!String.IsNullOrEmpty(CADFileFinger) && CADFileFinger != CADFileBase)
				{
					fileList.Add(m_cadFileFingerRelative);
					fileList.Add(m_cadFileFingerRelative.Replace(".obj", "Coll.obj"));
				}

				return fileList;
			}

		}


		/// <summary>
		/// Configured like Rotational, reading the same KINEMATIC attributes and FileBase and
		/// FileFinger from CAD, except that FlipMesh may be left out.
		/// </summary>
		public class RotationalTwoFinger : ToolKinematic
		{
			private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

			private string m_baseDir;
			public string m_cadFileBaseRelative = null;
			public string m_cadFileFingerRelative = null;

			public readonly Vector3 RotationCenterOffset = new Vector3();

			/// <summary>
			/// Returns the 3D file for the base of the tool or null, if not specified.
			/// </summary>
			public string CADFileBase
			{
				get
				{
					if (!(String.IsNullOrEmpty(m_cadFileBaseRelative)))
					{
						return System.IO.Path.Combine(m_baseDir, m_cadFileBaseRelative);
					}
					else
					{
						return null;
					}
				}
			}

			/// <summary>
			/// Returns the 3D file for the finger or null, if not specified.
			/// </summary>
			public string CADFileFinger
			{
				get
				{
					if (!(String.IsNullOrEmpty(m_cadFileFingerRelative)))
					{
						return System.IO.Path.Combine(m_baseDir, m_cadFileFingerRelative);
					}
					else
					{
						return null;
					}
				}
			}

			public double MotionVelocity { get; private set; } = 0;
			public double MotionMin { get; private set; } = 0;
			public double MotionMax { get; private set; } = 0;

			public override void Init(XmlElement xmlBase, string baseDir)
			{
				m_baseDir = baseDir;

				//Read kinematic configuration
				XmlElement KinematicElement = (XmlElement)xmlBase.SelectSingleNode("KINEMATIC");
				if (KinematicElement != null)
				{
					// A missing attribute here reaches Double.Parse or Single.Parse as null and
					// throws, so Init stops before the CAD part.
					MotionVelocity = Double.Parse(KinematicElement.Attributes["MotionVel"]?.InnerText, NumberStyles.Any, CultureInfo.InvariantCulture);
					MotionMin = Double.Parse(KinematicElement.Attributes["MotionMin"]?.InnerText, NumberStyles.Any, CultureInfo.InvariantCulture);
					MotionMax = Double.Parse(KinematicElement.Attributes["MotionMax"]?.InnerText, NumberStyles.Any, CultureInfo.InvariantCulture);

					RotationCenterOffset.x = Single.Parse(KinematicElement.Attributes["MotionOffsetX"]?.InnerText, NumberStyles.Any, CultureInfo.InvariantCulture);
					RotationCenterOffset.y = Single.Parse(KinematicElement.Attributes["MotionOffsetY"]?.InnerText, NumberStyles.Any, CultureInfo.InvariantCulture);
					RotationCenterOffset.z = Single.Parse(KinematicElement.Attributes["MotionOffsetZ"]?.InnerText, NumberStyles.Any, CultureInfo.InvariantCulture);
				}
				else
				{
					log.Warn("Could not find tool kinematic configuration");
				}

				//Read CAD configuration
				XmlElement CADElement = (XmlElement)xmlBase.SelectSingleNode("CAD");
				if (CADElement != null)
				{
					// FileBase and FileFinger are required: without them the CAD step throws and
					// FlipMesh is not read.
					m_cadFileBaseRelative = CADElement.Attributes["FileBase"].InnerText;
					m_cadFileFingerRelative = CADElement.Attributes["FileFinger"].InnerText;

					string flipMeshText = CADElement.Attributes["FlipMesh"]?.InnerText;
					if (!String.IsNullOrEmpty(flipMeshText))
					{
						//If the attribute could not be parsed, keep the default( = false)
						if (Boolean.TryParse(flipMeshText, out bool parsedFlipMesh))
							base.FlipMesh = parsedFlipMesh;
					}
				}
				else
				{
					log.Warn("Could not find tool CAD configuration");
				}
			}

			/// <param name="state">0-100 percent of max motion range</param>
			/// <returns>rotates off the z-axis at a given percentage</returns>
			public override double GetPosition(double state)
			{
				// Same unclamped interpolation as the other moving tools, so states outside 0 to
				// 100 extrapolate past the limits.
				double length = MotionMax - MotionMin;
				return MotionMin + length * state / 100;
			}

			public override HashSet<string> Get3DFiles()
			{
				HashSet<string> fileList = new HashSet<string>();

				//Base
				if (!String.IsNullOrEmpty(CADFileBase))
				{
					fileList.Add(m_cadFileBaseRelative);
					fileList.Add(m_cadFileBaseRelative.Replace(".obj", "Coll.obj"));
					fileList.Add(m_cadFileBaseRelative.Replace(".obj", ".mtl"));
				}

				//Add the finger only if it is specified and differs from the base
				if (!String.IsNullOrEmpty(CADFileFinger) && CADFileFinger != CADFileBase)
				{
					fileList.Add(m_cadFileFingerRelative);
					fileList.Add(m_cadFileFingerRelative.Replace(".obj", "Coll.obj"));
				}

				return fileList;
			}

		}


		/// <summary>
		/// Tool with a single fixed model taken from FileStandard and no motion; the factory also
		/// falls back to it when the motion type is missing or unknown.
		/// </summary>
		public class Static : ToolKinematic
		{
			private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

			private string m_baseDir;
			public string m_cadFileRelative = null;

			/// <summary>
			/// Returns the 3D file for the tool or null, if not specified.
			/// </summary>
			public string CADFile
			{
				get
				{
					if (!(String.IsNullOrEmpty(m_cadFileRelative)))
					{
						return System.IO.Path.Combine(m_baseDir, m_cadFileRelative);
					}
					else
					{
						return null;
					}
				}
			}

			public override void Init(XmlElement xmlBase, string baseDir)
			{
				m_baseDir = baseDir;

				//Read CAD configuration
				XmlElement CADElement = (XmlElement)xmlBase.SelectSingleNode("CAD");
				if (CADElement != null)
				{
					m_cadFileRelative = CADElement.Attributes["FileStandard"]?.InnerText;

					string flipMeshText = CADElement.Attributes["FlipMesh"]?.InnerText;
					if (!String.IsNullOrEmpty(flipMeshText))
					{
						//If the attribute could not be parsed, keep the default( = false)
						if (Boolean.TryParse(flipMeshText, out bool parsedFlipMesh))
							base.FlipMesh = parsedFlipMesh;
					}
				}
				else
				{
					log.Warn("Could not find tool CAD configuration");
				}
			}

			public override double GetPosition(double state)
			{
				return 0.0;
			}

			/// <summary>
			/// Adds the model with its Coll and .mtl variants, or nothing when FileStandard was
			/// absent or Init never ran.
			/// </summary>
			public override HashSet<string> Get3DFiles()
			{
				HashSet<string> fileList = new HashSet<string>();

				if (!string.IsNullOrEmpty(CADFile))
				{
					fileList.Add(m_cadFileRelative);
					fileList.Add(m_cadFileRelative.Replace(".obj", "Coll.obj"));
					fileList.Add(m_cadFileRelative.Replace(".obj", ".mtl"));
				}

				return fileList;
			}
		}

		/// <summary>
		/// Factory-Class to create a ToolKinematic instance.
		/// </summary>
		public class ToolKinematicFactory
		{
			private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

			/// <summary>
			/// Private constructor, because the class is used only through the static Load.
			/// </summary>
			private ToolKinematicFactory() { }

			/// <summary>
			/// Returns an appropriate ToolKinematik subclass according to the XML configuration.
			/// </summary>
			/// <param name="xmlBase"></param>
			/// <param name="baseDir">Path that is prepended to relative paths specified in 3D-Data files.</param>
			/// <returns></returns>
			public static ToolKinematic Load(XmlElement xmlBase, string baseDir)
			{
				XmlElement kinematicElement = (XmlElement)xmlBase.SelectSingleNode("KINEMATIC");
				// If KINEMATIC or its Motion attribute is missing, the null-conditional chain
				// yields null instead of throwing.
				string motionType = kinematicElement?.Attributes["Motion"]?.InnerText;

				//There was no Motion attribute in the provided xml
				if (String.IsNullOrEmpty(motionType))
				{
					log.Warn("Tool motion type is not specified");
					// This path initialises the Static tool directly, so a FileStandard model, if
					// given, is still shown.
					Static staticTool = new Static();
					staticTool.Init(xmlBase, baseDir);
					return staticTool;
				}
				//Handle lowercase and mixed variations
				motionType = motionType.ToLowerInvariant();

				ToolKinematic toolKinematic;

				// Matching ignores case because of the lowering above, so Linear, LINEAR and
				// linear all choose the linear tool.
				switch (motionType)
				{
					case "linear":
						toolKinematic = new Linear();
						break;
					case "rotational":
						toolKinematic = new Rotational();
						break;
					case "rotationaltwofinger":
						toolKinematic = new RotationalTwoFinger();
						break;
					case "digital":
						toolKinematic = new Digital();
						break;
					case "static":
						toolKinematic = new Static();
						break;
					// Unknown values fall back to Static, which is still initialised below, so a
					// FileStandard model, if given, is still shown.
					default:
						log.ErrorFormat("Unknown tool kinematic type \"{0}\"", motionType);
						toolKinematic = new Static();
						break;
				}

				// Init failures are logged and not rethrown, so the caller always receives an
				// object, possibly only partly configured.
				try
				{
					toolKinematic.Init(xmlBase, baseDir);
				}
				catch (Exception e)
				{
					log.ErrorFormat("Could not parse tool kinematic configuration: {0}", e.Message);
				}

				return toolKinematic;
			}
            
        }

	}
}
