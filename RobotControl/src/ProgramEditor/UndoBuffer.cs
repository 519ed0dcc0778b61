/*
 * Keeps a linear history of edit operations with a cursor marking the last applied one, giving
 * undo and redo. Push drops any operations past the cursor before appending, so a new edit after
 * undoing discards the redo branch. Pop hands back the operation to revert and moves the cursor
 * back; Stash hands back the next operation to reapply and moves it forward. Callers are expected
 * to check CanUndo and CanRedo first, since Pop and Stash throw InvalidOperationException when
 * nothing is available.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace RobotControl.ProgramEditor
{
    public sealed class UndoBuffer
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Entries at indexes above MyCurrentIndex are the ones that can be redone.
        /// </summary>
        List<EditOperation> MyOperations = new List<EditOperation>();
        /// <summary>
        /// Index of the last applied operation; -1 means everything has been undone or the buffer
        /// is empty.
        /// </summary>
        int MyCurrentIndex = -1;

        bool m_enableDebugging = false;

        public UndoBuffer()
        {
        }

        /// <summary>
        /// Evaluates whether undo action is possible. Shall be used to enable/disable undo button.
        /// </summary>
        public bool CanUndo
        {
            get { return (MyCurrentIndex >= 0); }
        }

        /// <summary>
        /// Evaluates whether redo action is possible. Shall be used to enable/disable redo button.
        /// </summary>
        public bool CanRedo
        {
            get { return (MyCurrentIndex < (MyOperations.Count-1)); }
        }

        /// <summary>
        /// Pushes new action to internal list of operations. 
        /// </summary>
        public void Push(EditOperation operation)
        {            
            // Remove previously redone operations
            MyOperations.RemoveRange(MyCurrentIndex + 1, MyOperations.Count - MyCurrentIndex - 1);


            // Append operation at current "bottom" of the stack 
            MyOperations.Add(operation);

            // Increment stack position 
            MyCurrentIndex++;            
        }

        /// <summary>
        /// Returns the current operation to be reverted.
        /// </summary>
        public EditOperation Pop()
        {
            if (MyCurrentIndex < 0)
            {
                throw new InvalidOperationException();
            }

            if (MyCurrentIndex >= MyOperations.Count)
            {
                throw new InvalidOperationException();
            }

            EditOperation op = MyOperations[MyCurrentIndex];

            MyCurrentIndex--;

            return op;
        }

        /// <summary>
        /// Returns the current operation to be redone.
        /// </summary>
        public EditOperation Stash()
        {
            // Redo is possible only while an entry exists after the cursor; with 4 entries and the
            // cursor at 3 this throws.
            if (MyCurrentIndex >= MyOperations.Count-1)
            {
                throw new InvalidOperationException();
            }

            EditOperation op = MyOperations[MyCurrentIndex + 1];

            MyCurrentIndex++;

            return op;
        }
        
        /// <summary>
        /// Clears the internal operation list and resets stack position. Use this action whenever a new robot program is loaded.
        /// </summary>
        public void Clear()
        {
            MyOperations.Clear();
            // Resetting to -1 keeps CanUndo and CanRedo both false for the empty list.
            MyCurrentIndex = -1;
        }

        public void LogStack()
        {
            // Writes nothing unless m_enableDebugging is true; when it is, the entry at the cursor
            // is marked with ">>".
            if (m_enableDebugging)
            {
                log.DebugFormat("UndoBuffer: {0} entries, current idx {1}", MyOperations.Count, MyCurrentIndex);

                int idx = 0;

                foreach (EditOperation op in MyOperations)
                {
                    if (idx != MyCurrentIndex)
                    {
                        log.DebugFormat("    {0}: {1}", idx++, op.ToString());
                    }
                    else
                    {
                        log.DebugFormat(">>  {0}: {1}", idx++, op.ToString());
                    }
                }
            }
        }
       
    }
}
