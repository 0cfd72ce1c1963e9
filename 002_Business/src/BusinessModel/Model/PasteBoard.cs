/*
 * Keeps one process-wide clipboard of copied map models and node models, reached through
 * DefaultPasteBoard, which creates it on the first call with the System paste type. Adding nodes
 * or maps switches the type to Custom, and clearing nodes switches it back to System. Node
 * additions build up and skip identifiers already held, while map additions replace the whole
 * previous list.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Business.BusinessModel.Model
{
    public enum CurrentVaildPasteType
    {
        /// <summary>
        /// 系统剪切、复制，凡是添加都要清除
        /// </summary>
        System,

        /// <summary>
        /// 用户选中复制，支持在同个应用程序多次复制粘贴
        /// </summary>
        Custom
    }

    public class PasteBoard
    {
        public CurrentVaildPasteType VaildPasteType;
        /// <summary>
        /// 剪切板模型
        /// </summary>
        public List<MapModel> pasteMapModels;

        public List<NodeModel> pasteNodeModels;

        private static PasteBoard _pasteBoard = null;

        private PasteBoard()
        {
            pasteMapModels = new List<MapModel>();
            pasteNodeModels = new List<NodeModel>();
        }

        public static PasteBoard DefaultPasteBoard()
        {
            if (_pasteBoard == null)
            {
                _pasteBoard = new PasteBoard();
                _pasteBoard.VaildPasteType = CurrentVaildPasteType.System;
            }

            return _pasteBoard;
        }

        public void AddNodeModels(List<NodeModel> models)
        {
            // Example: held identifiers {A,B} and incoming {B,C} add only C. Incoming items are
            // checked only against what was held before the call, so two items with the same
            // identifier in one call are both added.
            var filtedNodeModels =
                models.FindAll(
                    p => !pasteNodeModels.Select(s => s.Identifier).Contains(p.Identifier));

            this.pasteNodeModels.AddRange(filtedNodeModels);
            this.VaildPasteType = CurrentVaildPasteType.Custom;
        }

        public void AddMapModels(List<MapModel> models)
        {
            // Replaces the list rather than appending to it, so only the latest maps remain.
            this.pasteMapModels = new List<MapModel>();
            this.pasteMapModels.AddRange(models);
            this.VaildPasteType = CurrentVaildPasteType.Custom;
        }

        public void ClearNodeModel()
        {
            // Only the node list is emptied; pasteMapModels keeps its contents.
            this.pasteNodeModels.Clear();
            this.VaildPasteType = CurrentVaildPasteType.System;
        }
    }
}
