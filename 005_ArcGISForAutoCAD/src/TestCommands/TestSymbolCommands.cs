/*
 * Test command that asks for an optional block name, picks a random named block definition from a
 * fixed block-library DWG, and copies it into the active drawing, renaming it if a name was given.
 * The library is read into a side database that is disposed at the end, and errors are written to
 * the command line.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using System;
using System.IO;

namespace ArcGISForAutoCAD.TestCommands
{
  public class TestSymbolCommands
  {
    private const string BlockLibraryPath = @"C:\AfATheNext\BlockLibrary\AFA_BlockLibrary.Dwg";
    private static readonly Random SymbolRandom = new Random();

    [CommandMethod("AFA", "Esri_TestRandomBlock", CommandFlags.UsePickSet | CommandFlags.Redraw | CommandFlags.NoPaperSpace | CommandFlags.NoHistory | CommandFlags.NoUndoMarker | CommandFlags.NoBlockEditor)]
    public void CreateARandomBlock()
    {
      string blockName = string.Empty;
      var stringOpts = new PromptStringOptions("Name for new block? ");
      PromptResult stringRes = Common.Active.Editor.GetString(stringOpts);
      // Cancelling the prompt ends the command before the library is opened.
      if (stringRes.Status != PromptStatus.OK) { return; }

      if (!string.IsNullOrWhiteSpace(stringRes.StringResult)) { blockName = stringRes.StringResult; }

      Database destDb = Common.Active.Database;

      // A document-less database with no default contents, used only to read the library file.
      Database sourceDb = new Database(false, true);
      try
      {
        sourceDb.ReadDwgFile(BlockLibraryPath, FileShare.Read, true, string.Empty);

        ObjectIdCollection blockOids = new ObjectIdCollection();
        TransactionManager tm = sourceDb.TransactionManager;
        using (Transaction tx = tm.StartTransaction())
        {
          foreach (ObjectId blockOid in (BlockTable)tm.GetObject(sourceDb.BlockTableId, OpenMode.ForRead))
          {
            BlockTableRecord blockRecord = (BlockTableRecord)tm.GetObject(blockOid, OpenMode.ForRead);
            // Anonymous and layout records are excluded so that only user-named blocks can be
            // picked.
            if (!blockRecord.IsAnonymous && !blockRecord.IsLayout)
            {
              blockOids.Add(blockOid);
            }
            blockRecord.Dispose();
          }

          // Next(Count) gives an index in 0..Count-1. If the library has no eligible blocks, the
          // indexing throws and the catch below reports it.
          ObjectId returnedBlockOid = blockOids[SymbolRandom.Next(blockOids.Count)];
          IdMapping idMap = new IdMapping();
          ObjectIdCollection ids = new ObjectIdCollection() { returnedBlockOid };
          // Replace overwrites a same-named block already in the drawing, and idMap records the
          // source-to-clone id pairs.
          sourceDb.WblockCloneObjects(ids, destDb.BlockTableId, idMap, DuplicateRecordCloning.Replace, false);

          if (!string.IsNullOrWhiteSpace(blockName))
          {
            TransactionManager destTm = destDb.TransactionManager;
            using (Transaction destTransaction = destTm.StartTransaction())
            {
              // The copy has a new id in the destination, so it is found through idMap.
              BlockTableRecord btr = (BlockTableRecord)destTm.GetObject(idMap[returnedBlockOid].Value, OpenMode.ForWrite);
              btr.Name = blockName;
              destTransaction.Commit();
            }
          }
        }
      }
      catch (System.Exception e)
      {
        Common.DisplayMessageService.CommandLineMessageService.WriteExceptionMessage(e);
      }

      sourceDb.Dispose(); //missing from documentation; this *must* be called to close the DWG file
    }
  }
}
