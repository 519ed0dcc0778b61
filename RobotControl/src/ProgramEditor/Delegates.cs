/*
 * Declares the program editor's callback signatures for changes, modifications, selection, value
 * changes, insertions, deletions, command swaps and cut requests.
 */
using System;
using System.Collections.Generic;

namespace RobotControl.ProgramEditor
{
    public delegate void ChangedHandler();

    public delegate void ModifiedHandler();

    /// <summary>
    /// The index is a uint, so a negative value cannot be passed.
    /// </summary>
    public delegate void SelectionHandler(uint index);

    public delegate void ValueChangeHandler(ValueChange change);

    public delegate void InsertionHandler(InsertOperation operation);

    public delegate void DeletionHandler(DeleteOperation operation);

    public delegate void SwapCommandsHandler(SwapCommands operation);

    public delegate void RequestCutHandler(IEnumerable<uint> numbers, Guid id);
}
