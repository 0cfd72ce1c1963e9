/*
 * Wraps a Formula as a layout block that fills exactly one character position. Location reads and
 * writes Formula.Index, so the block and its formula share one position. Blocks are built from
 * LaTeX, from an existing Formula or from a content info. GetFormulaSize measures on the formula's
 * dispatcher and stores Width and Height, and Render places the formula and draws it. The
 * conversion methods produce order atoms, content infos or copies.
 */
using System.Windows.Media;
using System.Windows;

using MindMath.Controls;
using Business.BusinessModel;
using FormulaCommons;

namespace FormulaTextEditor.Drawer.TextLayout
{
    public class FormulaBlock : BlockBase
    {
        public string Latex => Formula.FormulaString;

        /// <summary>
        /// 返回所在的位置位置
        /// </summary>
        public override int Location
        {
            get
            {
                // No separate field backs this, so Formula must be assigned before Location is
                // read or set.
                return Formula.Index;
            }
            set
            {
                Formula.Index = value;
            }
        }

        /// <summary>
        /// 长度
        /// </summary>
        public override int Length
        {
            get
            {
                // A formula always counts as one position, and the setter ignores its value.
                return 1;
            }
            set
            {

            }
        }

        /// <summary>
        /// 返回公式概念
        /// </summary>
        public Formula Formula { get; set; }

        private FormulaBlock()
        {

        }

        /// <summary>
        ///  构造函数
        /// </summary>
        /// <param name="latex"></param>
        /// <param name="index"></param>
        public FormulaBlock(string latex, int index, double fontSize, MMUndoManager undoManager)
        {
            Formula = new Formula(latex,fontSize, undoManager);
            Location = index;
        }

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="formula"></param>
        public FormulaBlock(Formula formula)
        {
            // Location is not set here and stays at whatever Formula.Index already holds.
            Formula = formula;
        }

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="info"></param>
        public FormulaBlock(FormulaContentInfo info)
        {
            // This formula gets no undo manager.
            Formula=new Formula(info.Latex, info.FontSize,null);
            Location = info.Index;
        }

        /// <summary>
        /// 获取Latex公式字符串占据大小
        /// </summary>
        /// <returns></returns> 
        public Size GetFormulaSize()
        {
            if (Formula == null)
            {
                return new Size(0, 0);
            }

            Size size = new Size();
           
            // Invoke runs synchronously on the formula's dispatcher, so size is filled in before
            // the lines below run. The root box is generated only when it is missing.
            Formula.Dispatcher.Invoke(() =>
            {
                if (Formula.GetRootBox() == null)
                {
                    Formula.GenerateFormulaBox();
                }

                Formula.CalculateFormulaSize();
                size= new Size(Formula.FormulaWidth, Formula.FormulaHeight);
            });

            // Stores the measured size on the block for later layout.
            Height = size.Height;
            Width = size.Width;         
            return size;
        }

        /// <summary>
        /// 绘制公式字符串
        /// </summary>
        /// <param name="drawingContext"></param>
        /// <param name="location"></param>
        /// <param name="foreground"></param>
        /// <param name="background"></param>
        /// <param name="usingOutContext"></param>
        public void Render(DrawingContext drawingContext, Point location, Brush foreground, Brush background,bool usingOutContext)
        {
            Formula.Foregournd = foreground;
            Formula.Background = new SolidColorBrush(Colors.Transparent); ;
            Formula.Location = location;
            // When usingOutContext is false, the formula renders itself; otherwise it draws into
            // the given context.
            if (!usingOutContext)
            {
                Formula.Render();
            }
            else
            {
                Formula.RenderInContext(drawingContext);
            }
        }

        public FormulaOrderAtom CloneToOrderAtom()
        {
            FormulaBlock block = new FormulaBlock();
            // Formula has to be set before Location, because the Location setter writes to
            // Formula.Index. The atom shares this Formula instance, so changes to one show in
            // both.
            block.Formula = Formula;
            block.Location = this.Location;
            block.Width = this.Width;
            block.Height = this.Height;
            return new FormulaOrderAtom {FormulaAtom = block,Index = this.Location};
        }

        public FormulaContentInfo ConvertToContentInfo(int IndexOffset)
        {
            FormulaContentInfo formulaContentInfo = new FormulaContentInfo();
            formulaContentInfo.Latex = Formula.GetSelectedLatex();
            // Makes the index relative. For example, Location 12 with offset 10 stores 2.
            formulaContentInfo.Index = Location - IndexOffset;
            formulaContentInfo.FontSize = Formula.Scale;
            return formulaContentInfo;
        }

        public FormulaBlock Clone()
        {
            FormulaBlock formulaBlock = new FormulaBlock();
            // Unlike CloneToOrderAtom, this builds a new Formula from the string, scale and undo
            // manager, so the copy does not share the original's formula.
            formulaBlock.Formula = new Formula(Formula.FormulaString, Formula.Scale, Formula.UndoMG);
            formulaBlock.Location = Location;
            formulaBlock.Width = Width;
            formulaBlock.Height = Height;
            return formulaBlock;
        }

    }
}
