using log4net;

namespace RobotControl.PkgUserInterface
{
   //--------------------------------------------------------------------------
   // VariablesControl
   //--------------------------------------------------------------------------

   /// <summary>
   /// VariablesControl shows a resizable stack of variable controls for all variable types.
   /// Additionally it provides buttons to create new variables and apply changes.
   /// In order to display and edit values it communicates with the robot.
   /// </summary>
   public partial class VariablesControl
   {
      //----------------------------------------------------------------------
      // Private data members
      //----------------------------------------------------------------------

      private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
   }
}
