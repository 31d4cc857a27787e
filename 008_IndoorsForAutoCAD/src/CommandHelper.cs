/*
 * Holds the shared settings for this plugin's AutoCAD commands: the command group name that every
 * command attribute here registers under, three flag combinations, one selection prompt setup and
 * the keyword strings for prompts. The command classes read the group name and flags at compile
 * time through their CommandMethod attributes. CommandFlags differs from the other two flag sets
 * only in leaving out NoHistory. Building an instance increments a static count shared by all
 * instances.
 */
using System;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;

namespace IndoorsForAutoCAD
{
  public class CommandHelper : IDisposable {
    public const string CommandGroupName = "IFA";
    /// <summary>
    /// Default set: the command is modal, accepts a pick-first selection, redraws it, and is
    /// refused in paper space and the block editor without adding its own undo marker.
    /// </summary>
    public const CommandFlags CommandFlags = 
                                             Autodesk.AutoCAD.Runtime.CommandFlags.Modal 
                                             | Autodesk.AutoCAD.Runtime.CommandFlags.UsePickSet
                                             | Autodesk.AutoCAD.Runtime.CommandFlags.Redraw
                                             | Autodesk.AutoCAD.Runtime.CommandFlags.NoPaperSpace
                                             | Autodesk.AutoCAD.Runtime.CommandFlags.NoUndoMarker
                                             | Autodesk.AutoCAD.Runtime.CommandFlags.NoBlockEditor;
    /// <summary>
    /// Same bits as CommandFlags plus NoHistory, so the command is not recorded as the last command
    /// for repeating.
    /// </summary>
    public const CommandFlags CommandFlagsNoHistory = Autodesk.AutoCAD.Runtime.CommandFlags.Modal
                                                      | Autodesk.AutoCAD.Runtime.CommandFlags.UsePickSet
                                                      | Autodesk.AutoCAD.Runtime.CommandFlags.Redraw
                                                      | Autodesk.AutoCAD.Runtime.CommandFlags.NoPaperSpace
                                                      | Autodesk.AutoCAD.Runtime.CommandFlags.NoHistory
                                                      | Autodesk.AutoCAD.Runtime.CommandFlags.NoUndoMarker
                                                      | Autodesk.AutoCAD.Runtime.CommandFlags.NoBlockEditor;
    /// <summary>
    /// Has the same bits as CommandFlagsNoHistory.
    /// </summary>
    public const CommandFlags CommandFlagsTestCommands = Autodesk.AutoCAD.Runtime.CommandFlags.Modal
                                                         | Autodesk.AutoCAD.Runtime.CommandFlags.UsePickSet
                                                         | Autodesk.AutoCAD.Runtime.CommandFlags.Redraw
                                                         | Autodesk.AutoCAD.Runtime.CommandFlags.NoPaperSpace
                                                         | Autodesk.AutoCAD.Runtime.CommandFlags.NoHistory
                                                         | Autodesk.AutoCAD.Runtime.CommandFlags.NoUndoMarker
                                                         | Autodesk.AutoCAD.Runtime.CommandFlags.NoBlockEditor;
    public const string AddKeywordName = "Add";
    /// <summary>
    /// A single static instance shared by every caller, so a change to one of its properties
    /// affects every prompt that uses it. It drops repeated picks of the same object and refuses
    /// objects outside the current space as well as paper-space viewports.
    /// </summary>
    public static readonly PromptSelectionOptions SelectionOptions = new PromptSelectionOptions
                                                                     {
                                                                       AllowDuplicates = false,
                                                                       RejectObjectsFromNonCurrentSpace = true,
                                                                       RejectPaperspaceViewport = true
                                                                     };
    public const string DeleteKeywordName = "Delete";
    public const string FalseKeywordName = "False";
    public const string ListKeywordName = "List";
    public const string NoKeywordName = "No";
    public const string TrueKeywordName = "True";
    public const string YesKeywordName = "Yes";

    /// <summary>
    /// Static, so it counts constructions across all instances; Dispose leaves it unchanged.
    /// </summary>
    private static int _refCount;

    public CommandHelper() => _refCount++;

    public void Dispose()
    {
    }
  }
}
