/*
 * Implements an ordinary mind-map node as a drawn visual that wraps a VisualTextEditor holding the
 * node's text, formulas and links. The constructor resolves colors from the node model or the
 * skin, wires the editor's events to the owning map, and can load content from NodeModel into the
 * editor, after which the node's size is derived from the editor's measured content. Style setters
 * change the visual and NodeModel together, snapshot the model for file-modify checking, and save
 * inside a data transaction. The WithUndo wrappers pair each setter with one that restores the
 * prior model value. Editing runs StartEdting, then editor events, then EndEdting, and resizing
 * runs StartResize, OnResize and EndResize, sharing state held in fields.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Newtonsoft.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;
using Common;
using FormulaTextEditor.Visuals;
using WPFMindControls.Data;
using Business.BusinessModel;
using MindNetCommon;
using FormulaCommons;
using MindMath;

using Microsoft.Practices.Prism.Events;
using Business.Model;
using FormulaTextEditor.Drawer;
using Microsoft.Win32;
using FormulaTextEditor.Drawer.TextLayout;
using Business.BusinessModel.Model;
using Business.BusinessModel.Repository;
using Infrastucture.EventNames;
using Business.FileModifyCheck;
using Business.Enum;
using System.Windows.Threading;
using MindMath.Data;
using MindMath.Controls;
using WPFMindControls.Render;
using Infrastucture;
using DAL;

namespace WPFMindControls.Node
{
    /// <summary>
    /// 普通子节点控件
    /// </summary>
    public class MindNormalNode : MindBaseNode
    {
        /// <summary>
        /// Unicode line separator and paragraph separator; FormatText turns each into '\n' before
        /// the text reaches the editor.
        /// </summary>
        private static char[] breakLineCharCollection = new char[] { '\u2028', '\u2029' };
        #region Properties

        private SolidColorBrush _backColor;
        /// <summary>
        /// Once TextEditor exists, the setter reads value.Color, so it needs a non-null brush from
        /// then on. It also passes the color to the caret so the caret's foreground is chosen from
        /// the background.
        /// </summary>
        public SolidColorBrush BackColor
        {
            get
            {
                return _backColor;
            }
            set
            {
                _backColor = value;
                if (TextEditor != null)
                {
                    TextEditor.Background = value;
                    TextEditor.Caret.SetForeColorbyBackground(value.Color);
                }
            }
        }

        private SolidColorBrush _borderColor;
        /// <summary>
        /// Only stores the brush; Render and RenderInContext read it for the outline pen, so a
        /// change shows on the next render.
        /// </summary>
        public SolidColorBrush BorderColor
        {
            get
            {
                return _borderColor;
            }
            set
            {
                _borderColor = value;
            }
        }

        private SolidColorBrush _textColor;
        /// <summary>
        /// Forwards the brush to the editor's Foregournd property when the editor exists.
        /// </summary>
        public SolidColorBrush TextColor
        {
            get { return _textColor; }
            set
            {
                _textColor = value;
                if (TextEditor != null)
                {
                    TextEditor.Foregournd = value;
                }
            }
        }

        private double _fontSize;
        /// <summary>
        /// Working copy of the text used by loadContent and ChangeText. The Text getter reads
        /// NodeModel.NodeString, not this field, so the two can differ until the Text setter runs.
        /// </summary>
        private string _text;
        public string Text
        {
            get
            {
                return NodeModel.NodeString;
            }
            set
            {
                // Writes through to NodeModel.NodeString, which is what the getter returns and
                // what SaveData persists.
                _text = value;
                NodeModel.NodeString = _text;
            }
        }

        public double BorderWidth { get; set; }
        private List<FormulaInfo> _formulaInfos;
        /// <summary>
        /// The setter rebuilds NodeModel.FormulaModels from scratch on every set: each
        /// FormulaInfo's Latex and Index become formulaLatex and formulaLocation. A null or empty
        /// list leaves an empty collection in the model rather than null.
        /// </summary>
        public List<FormulaInfo> FormulaInfos
        {
            get
            {
                return _formulaInfos;
            }
            set
            {
                _formulaInfos = value;
                ObservableCollection<FormulaModel> formulaModels = new ObservableCollection<FormulaModel>();
                try
                {
                    //创建公式集合
                    if (_formulaInfos != null && _formulaInfos.Count > 0)
                    {
                        foreach (FormulaInfo formulaInfo in _formulaInfos)
                        {
                            FormulaModel formulaModel = new FormulaModel();
                            formulaModel.formulaLatex = formulaInfo.Latex;
                            formulaModel.formulaLocation = formulaInfo.Index;
                            formulaModels.Add(formulaModel);
                        }
                    }
                    // Assigned even when no formulas were copied, so earlier formulas in the model
                    // are dropped.
                    NodeModel.FormulaModels = formulaModels;
                }
                catch (Exception e)
                {
                    // On failure the backing field already holds the new list while the model may
                    // keep its old formulas; the error is only published as a message.
                    TrackedMessage message = new TrackedMessage("公式数据设置失败！", MessageType.Error, e);
                    EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(message);
                }
            }
        }
        /// <summary>
        /// Created once in the constructor and added to Children; every content, color, font and
        /// alignment change is forwarded to it.
        /// </summary>
        public VisualTextEditor TextEditor { get; set; }


        public Typeface Font { get; set; }

        public double FontSize
        {
            get
            {
                return _fontSize;
            }
            set
            {
                _fontSize = value;
                if (TextEditor != null)
                {
                    TextEditor.FontSize = value;
                }
            }
        }


        private TextAlignment _textAlignment;
        public TextAlignment TextAlignment
        {
            get
            {
                return _textAlignment;
            }
            set
            {
                _textAlignment = value;
            }
        }

        public int PreferWidth { get; set; }
        /// <summary>
        /// Strips five units wide at the left and right ends of the content, spanning the node's
        /// full height, in node-local coordinates. ConfigTrackArea recomputes them whenever the
        /// node size changes.
        /// </summary>
        public Rect LeftEdgeArea { get; private set; }
        public Rect RightEdgeArea { get; private set; }
        #endregion
        #region Constructor
        /// <summary>
        /// Set by StartEdting and cleared by EndEdting.
        /// </summary>
        public bool IsEditing { get; protected set; }
        /// <summary>
        /// Order matters: configColorInfo runs before the editor exists, so BackColor is set for
        /// the caret call below and the color setters skip the editor. Passing shouldLoad as false
        /// leaves loadContent for the caller to run later.
        /// </summary>
        public MindNormalNode(NodeModel nodeModel, SkinInfo skin, bool shouldLoad = true) : base(nodeModel, skin)
        {
            configColorInfo();//配置颜色信息
            //构建编辑器
            TextEditor = new VisualTextEditor();
            TextEditor.AssociateNodeType = nodeModel.NodeType;
            TextEditor.Caret.SetForeColorbyBackground(BackColor.Color);
            // Each handler forwards an editor event to the owning map, so most editor behaviour
            // depends on Map being set.
            TextEditor.ContentChanged += TextEditor_ContentChanged;
            TextEditor.CaretPositionChanged += TextEditor_CaretPositionChanged;
            TextEditor.FormulaEditingStateChanged += TextEditor_FormulaEditingStateChanged;
            TextEditor.FormulaModeChanged += TextEditor_FormulaModeChanged;
            TextEditor.OnAssociate += TextEditor_OnAssociate;
            TextEditor.AssociateFormProgressEvent += TextEditor_AssociateFormProgressEvent;
            TextEditor.EndEditing += TextEditor_EndEditing;
            TextEditor.ShowErrorMessage += TextEditor_ShowErrorMessage;
            // Adding the editor to Children makes it a child visual of this node.
            this.Children.Add(TextEditor);
            // Pen width of the outline drawn in Render and RenderInContext.
            BorderWidth = 0.5;
            // Gap between the content rectangle and the editor on each side; Render offsets the
            // editor by it, and the resize code subtracts or adds it twice for width.
            margin = new Point(1, 1);
            if (shouldLoad)
            {
                loadContent();
            }
        }
        #endregion

        #region Event Handling
        private void TextEditor_FormulaModeChanged()
        {
            // Publishes true on every mode change; subscribers learn only that the mode changed,
            // not its new state.
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<FormulaModeChangeEvent>().Publish(true);
        }

        private void TextEditor_ShowErrorMessage(string text)
        {
            // Warnings are dropped when the node is not attached to a map.
            if (Map != null)
            {
                Map.ShowWarning(text);
            }
        }

        private void TextEditor_CaretPositionChanged()
        {
            //绘制首选联想框
            Map?.SetCompositionRect(TextEditor.GetCompositionRect());
        }

        private void TextEditor_EndEditing()
        {
            // Called when the editor signals the end of editing; the map decides how to finish,
            // with true passed through.
            Map.EndEditNode(true);
        }

        private bool TextEditor_AssociateFormProgressEvent(KeyEventArgs e)
        {
            // Returns whether the map consumed the key for its association form; with no map the
            // key is reported as not handled.
            if (Map != null)
            {
                return Map.SendHotKeyToAssociateForm(e);
            }
            return false;
        }

        private bool TextEditor_IsAssociateFormulaActived()
        {
            return false;
        }

        private LatexInfo TextEditor_OnAssociate(AssociateTextInfo text)
        {
            // The map turns the typed text into a formula suggestion; with no map there is none
            // and null is returned.
            if (Map != null)
            {
                return Map.ProgressAssociateText(this, text);
            }
            return null;
        }

        private void TextEditor_FormulaEditingStateChanged(bool editing)
        {
            // Opens the formula keyboard when formula editing starts and closes it when editing
            // stops.
            if (Map != null)
            {
                if (editing)
                {
                    //打开键盘
                    Map.OpenFormulaKeyboard();
                }
                else
                {
                    Map.CloseFormulaKeyboard();
                }
            }
        }

        /// <summary>
        /// Resizes the node from the editor's current size first, so both the map's re-render and
        /// the composition rectangle use the new size. If the map reports it did not render, the
        /// node renders itself and the map scrolls it into view.
        /// </summary>
        private void TextEditor_ContentChanged()
        {
            //根据内容编辑器的大小初始化节点大小
            CalculateNodeSizeByEditorSize(TextEditor.Size);
            bool hasRender = Map.RenderWithEditingNode(this);
            Map?.SetCompositionRect(TextEditor.GetCompositionRect());
            if (!hasRender)
            {
                this.Render();
                Map.ScrollNodeToVisibleRect(this, false);//调整map的滚动偏移量
            }
        }
        #endregion

        #region Load Data

        /// <summary>
        /// Pushes NodeModel's formulas, links, alignment, text, font size, typeface and text drawer
        /// into the editor, then sizes the node. Formula and link loading each have their own try,
        /// so a failure in one still loads the other; any other failure publishes one error
        /// message.
        /// </summary>
        public void loadContent()
        {
            try
            {
                double defaultFontSize = FontUtil.DefaultFontSize;//默认字体大小
                NodeModel nodeModel = NodeModel;
                List<FormulaInfo> _formulaInfos = new List<FormulaInfo>();//公式集合
                List<LinkInfo> linkInfos = new List<LinkInfo>();
                //读取公式数据
                //创建公式集合
                try
                {
                    if (nodeModel.FormulaModels != null && nodeModel.FormulaModels.Count > 0)
                    {
                        // Each formula is normalised here and copied into the FormulaInfo list
                        // that goes to the editor.
                        foreach (FormulaModel formulaModel in nodeModel.FormulaModels)
                        {
                            string latex = formulaModel.formulaLatex;
                            // LaTeX without an environment has each double backslash turned into a
                            // backslash and a space, so "a\\b" becomes "a\ b"; text containing
                            // "\begin" keeps its line breaks.
                            if (!latex.Contains("\\begin"))
                            {
                                latex = latex.Replace("\\\\", "\\ ");
                            }
                            // Writes the normalised LaTeX back into the model's FormulaModel, so
                            // the model carries the changed text when it is next saved.
                            formulaModel.formulaLatex = latex;
                            FormulaInfo formulaInfo = new FormulaInfo(latex, formulaModel.formulaLocation);
                            _formulaInfos.Add(formulaInfo);
                        }
                    }
                }
                catch (Exception e)
                {
                    TrackedMessage message = new TrackedMessage("加载公式数据失败！", MessageType.Error, e);
                    EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(message);
                }

                try
                {
                    if (nodeModel.LinkModels != null && nodeModel.LinkModels.Count > 0)
                    {
                        foreach (LinkModel linkModel in nodeModel.LinkModels)
                        {
                            // The editor converts each stored link model into its own link
                            // description.
                            LinkInfo linkInfo = TextEditor.ConvertLinkModelToLinkInfo(linkModel);
                            linkInfos.Add(linkInfo);
                        }
                    }
                }
                catch (Exception e)
                {
                    TrackedMessage message = new TrackedMessage("加载链接数据失败！", MessageType.Error, e);
                    EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(message);
                }


                //获取对齐数据
                switch (nodeModel.Alignment)
                {
                    // Unknown alignment means left for label nodes and centered for every other
                    // node type; any value not listed falls to left.
                    case Business.Enum.MMTextAlignment.Unknown:
                        {
                            if (nodeModel.NodeType == Business.Enum.MMNodeType.Label)
                            {
                                _textAlignment = TextAlignment.Left;
                            }
                            else
                            {
                                _textAlignment = TextAlignment.Center;
                            }
                        }
                        break;
                    case Business.Enum.MMTextAlignment.Left:
                        _textAlignment = TextAlignment.Left;
                        break;
                    case Business.Enum.MMTextAlignment.Right:
                        _textAlignment = TextAlignment.Right;
                        break;
                    case MMTextAlignment.Center:
                        _textAlignment = TextAlignment.Center;
                        break;
                    default:
                        _textAlignment = TextAlignment.Left;
                        break;
                }
                // Taken straight from the model, then FormatText turns separator characters into
                // '\n'.
                _text = nodeModel.NodeString;
                FormatText();//文字转化
                              //格式化文本，有回车会引起节点初识化失败
                this._formulaInfos = _formulaInfos;
                // The model stores 0 for "default", so any stored size below 8 is replaced by
                // FontUtil.DefaultFontSize; for example a stored 0 shows as the default size.
                FontSize = nodeModel.FontSize;
                if (FontSize < 8)
                {
                    FontSize = defaultFontSize;
                }
                //读取字体
                Font = LoadTypeFace(nodeModel);
                if (Font == null)
                {
                    FontFamily targetFontFamily = FontUtil.DefaultFontFamily;
                    FamilyTypeface defaultTypeface = targetFontFamily.FamilyTypefaces.First();
                    Font = new Typeface(targetFontFamily, defaultTypeface.Style, defaultTypeface.Weight, defaultTypeface.Stretch);
                }
                //获取绘制器
                NodeRender nodeRender = NodeRender.GetInstance();
                GlyphRunTextDrawer textDrawer = nodeRender.FindTextDrawer(Font);
                if (textDrawer == null)
                {
                    var defaultLineGap = FontUtil.DefaultLineGap;
                    textDrawer = GlyphRunTextDrawer.Create(Font, nodeModel.FontStyle, defaultLineGap);
                    if (textDrawer != null)
                    {
                        nodeRender.AddTextDrawer(textDrawer);
                    }
                    else
                    {
                        textDrawer = nodeRender.DefaultDrawer;
                    }
                }
                // The editor gets the normalised text, the formula positions, the drawer and the
                // links in one call; colors, size and alignment are applied afterwards.
                TextEditor.LoadContent(_text, _formulaInfos, textDrawer, linkInfos);
                //加载文字颜色
                TextEditor.Background = BackColor;
                TextEditor.Foregournd = TextColor;
                TextEditor.FontSize = FontSize;
                //设置对齐方式
                TextEditor.Alignment = _textAlignment;
                // Lays out content at the width saved for the current layout, or 150 when none is
                // saved, and sizes the node from the result.
                configContentText(GetMinNodeWidth());
            }
            catch (Exception e)
            {
                TrackedMessage message = new TrackedMessage("加载节点内容时出错！", MessageType.Error, e);
                EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(message);
            }
        }

        /// <summary>
        /// Mirrors the alignment mapping in loadContent and is used to capture the value to restore
        /// on undo. It returns Left both for label nodes with Unknown alignment and for unknown
        /// values.
        /// </summary>
        private TextAlignment LoadTextAlignment(NodeModel nodeModel)
        {
            TextAlignment textAlignment = TextAlignment.Left;
            switch (nodeModel.Alignment)
            {
                case MMTextAlignment.Left:
                    textAlignment = TextAlignment.Left;
                    break;
                case MMTextAlignment.Right:
                    textAlignment = TextAlignment.Right;
                    break;
                case MMTextAlignment.Center:
                    textAlignment = TextAlignment.Center;
                    break;
                case MMTextAlignment.Unknown:
                    {
                        if (nodeModel.NodeType != Business.Enum.MMNodeType.Label)
                        {
                            textAlignment = TextAlignment.Center;
                        }
                    }
                    break;
            }
            return textAlignment;
        }

        /// <summary>
        /// The model's FontStyle is an index into the family's typefaces. An index outside the
        /// range is reset to 0 and written back into NodeModel, so with three typefaces a stored 5
        /// becomes 0. Any exception gives null plus a published error.
        /// </summary>
        private Typeface LoadTypeFace(NodeModel nodeModel)
        {
            Typeface result = null;
            try
            {
                if (!string.IsNullOrEmpty(nodeModel.FontName))
                {
                    FontFamily fontFamily = new FontFamily(nodeModel.FontName);
                    if (fontFamily != null)
                    {
                        if (nodeModel.FontStyle >= fontFamily.FamilyTypefaces.Count || nodeModel.FontStyle < 0)
                        {
                            nodeModel.FontStyle = 0;
                        }
                        var familyTypeface = fontFamily.FamilyTypefaces[nodeModel.FontStyle];
                        result = new Typeface(fontFamily, familyTypeface.Style, familyTypeface.Weight, familyTypeface.Stretch);
                    }
                }
            }
            catch (Exception e)
            {
                result = null;
                TrackedMessage message = new TrackedMessage("加载字体时出错！", MessageType.Error, e);
                EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(message);
            }
            return result;
        }
        #endregion

        #region configration
        private void configContentText(int minWidth, int currentWidth = 0)
        {
            // The editor lays its content out for minWidth and reports the size it needs.
            Size size = TextEditor.DisplayContent(minWidth);
            // Width is the largest of the editor width, currentWidth and the base minimum; height
            // is at least the base minimum height. With currentWidth 0, the editor's width wins
            // whenever it exceeds the minimum.
            size = new Size(Math.Max(Math.Max(size.Width, currentWidth), MindBaseNode._minWidth),//注意控制最小宽度不能小于MindBaseNode._minWidth
                            Math.Max(size.Height, MindBaseNode._minHeight)//最小高度
                            );
            CalculateNodeSizeByEditorSize(size);
        }

        /// <summary>
        /// The base class turns the content size into the whole node size; the edge strips are
        /// recomputed afterwards because they depend on the new size.
        /// </summary>
        private void CalculateNodeSizeByEditorSize(Size size)
        {
            this.Size = CalculateTotalSize(size);
            //计算响应区域
            ConfigTrackArea();//配置响应区
        }

        /// <summary>
        /// 配置响应区
        /// </summary>
        protected override void ConfigTrackArea()
        {
            // In horizontal and classical layouts, a node whose parent lies to its right with a
            // fold button shifts both strips right by the button width. For example, a button 12
            // wide and content 100 wide place the left strip at x 12 and the right strip at x 107.
            if (NodeModel != null)
            {
                Size contentSize = m_contentSize;
                bool hasOutFoldArea = NodeModel.MapModel.LayoutType != PageLayoutType.VertiLayout;
                double outLineGap = 0;//折叠区的距离
                if (hasOutFoldArea)
                {
                    if (ParentNode != null && ParentNode.Location.X > Location.X && FoldedBtn != null)
                    {
                        outLineGap = FoldedBtn.Size.Width;
                    }
                }
                LeftEdgeArea = new Rect(new Point(outLineGap, 0), new Size(5, Size.Height));
                RightEdgeArea = new Rect(new Point(contentSize.Width + outLineGap - 5, 0), new Size(5, Size.Height));
            }
        }
        #endregion
        /// <summary>
        /// Applies a new skin. In one data transaction it clears any custom colors, font and size
        /// with undo, carries the custom width over to the new layout, re-resolves colors from the
        /// skin, and repeats this for every child node.
        /// </summary>
        public override void SetSkinInfo(SkinInfo skinInfo, PageLayoutType oldPageLayoutType, PageLayoutType newPageLayoutType)
        {
            Skin = skinInfo;

            DataInstanceManager.DataTransactionChangeAction(() =>
            {
                // A font size of 8 or more counts as custom because smaller stored values mean the
                // default size.
                if (!string.IsNullOrEmpty(NodeModel.ContentColor) ||
                   !string.IsNullOrEmpty(NodeModel.BorderColor) ||
                   !string.IsNullOrEmpty(NodeModel.TextColor) ||
                   !string.IsNullOrEmpty(NodeModel.FontName) ||
                   NodeModel.FontSize >= 8
                    )
                {
                    ClearCustomSkinInfo();
                }

                UpdateCustomContentWidth(oldPageLayoutType, newPageLayoutType);

                configColorInfo();
                foreach (var node in ChildNodes)
                {
                    node.SetSkinInfo(skinInfo, oldPageLayoutType, newPageLayoutType);
                }
            });
        }

        /// <summary>
        /// Copies the custom content width saved for the old layout to the new layout's key when
        /// the new one has none. For example, {"ClassicalLayout": 200} becomes also "HoriLayout":
        /// 200 after switching to the horizontal layout, and is saved. It returns early with no
        /// widths, with the same layout, or when the new layout already has a width.
        /// </summary>
        private void UpdateCustomContentWidth(PageLayoutType oldPageLayoutType, PageLayoutType newPageLayoutType)
        {
            if (NodeModel.customContentWidth == null || NodeModel.customContentWidth.Keys.Count == 0)
            {
                return;
            }
            if (oldPageLayoutType == newPageLayoutType)
            {
                return;
            }
            string oldLayoutName = GetLayoutName(oldPageLayoutType);
            string newLayoutName = GetLayoutName(newPageLayoutType);
            int oldWidth;
            // TryGetValue leaves 0 for a missing key, so 0 here means no saved width.
            NodeModel.customContentWidth.TryGetValue(oldLayoutName, out oldWidth);
            int newWidth;
            NodeModel.customContentWidth.TryGetValue(newLayoutName, out newWidth);
            if(newWidth > 0)
            {
                return; //newWidth有值则无需处理
            }
            if(oldWidth > 0)
            {
                NodeRepository nodeRepository = new NodeRepository(Map.DatabaseType);
                nodeRepository.AddCustomContentWidth(newLayoutName, oldWidth, NodeModel);
                nodeRepository.SaveToDatabase(NodeModel);
            }
        }

        /// <summary>
        /// Resets each custom property to the skin default through the WithUndo setters with
        /// saving, rendering and modify checks off. It brackets them with two undo entries: on
        /// undo, the property undos run and then the opening entry saves the restored values; on
        /// redo, the closing entry saves the new ones.
        /// </summary>
        private void ClearCustomSkinInfo()
        {
            if (Map.MapModel.UndoMG != null)
            {
                //先增加一条空的记录使最后一个修改也可以撤销，不加这条记录则最后一次记录可能无法撤销
                Map.MapModel.UndoMG.RunAndRegisterUndoAction(() => { }, () => { SaveData(); });
            }
            if(!string.IsNullOrEmpty(NodeModel.ContentColor))
            {
                SetBackColorWithUndo(null, false, false, false);
            }   
            if(!string.IsNullOrEmpty(NodeModel.BorderColor))
            {
                SetBorderColorWithUndo(null, false, false, false);
            }   
            if(!string.IsNullOrEmpty(NodeModel.TextColor))
            {
                SetTextColorWithUndo(null, false, false, false);
            }  
            if(!string.IsNullOrEmpty(NodeModel.FontName))
            {
                // A null typeface makes SetFont use the default drawer and clear the model's font
                // name and style.
                SetFontWithUndo(null, 0, false, false, false);
            }    
            if(NodeModel.FontSize >= 8)
            {
                // Size 0 is below 8, so SetFontSize stores 0 in the model and shows the default
                // size.
                SetFontSizeWithUndo(0, false, false, false);
            }
            if (Map.MapModel.UndoMG != null)
            {
                Map.MapModel.UndoMG.RunAndRegisterUndoAction(() => { SaveData(); }, () => { });
            }
        }


        /// <summary>
        /// Each of border, background and text color comes from the model's color string when set,
        /// or from the skin color for the node type when the string is empty or fails to parse. If
        /// anything else fails, the node falls back to a black border, black text and a white
        /// background.
        /// </summary>
        internal void configColorInfo()
        {
            //配置颜色信息
            try
            {
                //颜色
                string borderColorStr = NodeModel.BorderColor;
                // This value is matched against 0 to 3 by the Skin color methods below; any other
                // value gets the normal-node colors.
                int nodeType = GetNodeType();
                try
                {
                    if (!string.IsNullOrEmpty(borderColorStr))
                    {
                        BorderColor = ColorBrushFromString(borderColorStr);
                    }
                    else
                    {
                        BorderColor = new SolidColorBrush(SkinBorderColor(nodeType));
                    }
                }
                catch (Exception e)
                {
                    BorderColor = new SolidColorBrush(SkinBorderColor(nodeType));
                }
                //背景颜色
                string backColorStr = NodeModel.ContentColor;
                try
                {
                    if (!string.IsNullOrEmpty(backColorStr))
                    {
                        // The BackColor setter also updates the editor background and caret when
                        // the editor already exists, as on a skin change.
                        BackColor = ColorBrushFromString(backColorStr);
                    }
                    else
                    {
                        BackColor = new SolidColorBrush(SkinBackColor(nodeType));
                    }
                }
                catch (Exception e)
                {
                    BackColor = new SolidColorBrush(SkinBackColor(nodeType));
                }
                //文字颜色
                string textColorStr = NodeModel.TextColor;
                try
                {
                    if (!string.IsNullOrEmpty(textColorStr))
                    {
                        TextColor = ColorBrushFromString(textColorStr);
                    }
                    else
                    {
                        TextColor = new SolidColorBrush(SkinTextColor(nodeType));
                    }
                }
                catch (Exception e)
                {
                    TextColor = new SolidColorBrush(SkinTextColor(nodeType));
                }

            }
            catch (Exception e)
            {
                BorderColor = new SolidColorBrush(Colors.Black);
                TextColor = new SolidColorBrush(Colors.Black);
                BackColor = new SolidColorBrush(Colors.White);
                TrackedMessage message = new TrackedMessage("加载颜色数据错误！", MessageType.Error, e);
                EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(message);
            }


        }

        /// <summary>
        /// Maps 0, 1, 2 and 3 to the skin's root, main, normal and label text colors and anything
        /// else to the normal one; with no skin the text is black.
        /// </summary>
        private Color SkinTextColor(int level)
        {
            if (Skin == null)
            {
                return Colors.Black;
            }
            else
            {
                switch (level)
                {
                    case 0:
                        {
                            return Skin.rootNodeTextColor;
                        }
                    case 1:
                        return Skin.mainNodeTextColor;

                    case 2:
                        return Skin.normalNodeTextColor;

                    case 3:
                        return Skin.labelNodeTextColor;
                    default:
                        return Skin.normalNodeTextColor;
                }
            }
        }

        /// <summary>
        /// Same mapping for backgrounds; with no skin the background is transparent.
        /// </summary>
        private Color SkinBackColor(int level)
        {
            if (Skin == null)
            {
                return Colors.Transparent;
            }
            else
            {
                switch (level)
                {
                    case 0:
                        return Skin.rootNodeBackColor;
                    case 1:
                        return Skin.mainNodeBackColor;
                    case 2:
                        return Skin.normalNodeBackColor;
                    case 3:
                        return Skin.labelNodeBackColor;
                    default:
                        return Skin.normalNodeBackColor;
                }
            }
        }

        /// <summary>
        /// Same mapping for borders; with no skin the border is gray.
        /// </summary>
        private Color SkinBorderColor(int level)
        {
            if (Skin == null)
            {
                return Colors.Gray;
            }
            else
            {
                switch (level)
                {
                    case 0:
                        return Skin.rootNodeBorderColor;
                    case 1:
                        return Skin.mainNodeBorderColor;
                    case 2:
                        return Skin.normalNodeBorderColor;
                    case 3:
                        return Skin.labelNodeBorderColor;
                    default:
                        return Skin.normalNodeBorderColor;
                }
            }
        }

        /// <summary>
        /// Only touches non-empty text; null and empty strings pass through unchanged.
        /// </summary>
        private void FormatText()
        {
            //格式化层文本方式
            if (!string.IsNullOrEmpty(_text))
            {
                foreach (char c in breakLineCharCollection)
                {
                    _text = _text.Replace(c, '\n');
                }
            }
        }

        /// <summary>
        /// Resize state shared by StartResize, OnResize and EndResize: which edge is dragged, the
        /// pointer start, the content's start x and width without margins, and the last accepted
        /// width.
        /// </summary>
        private bool rightResizing;
        private Point startResizingPoint;
        private double _x;
        private double _width;
        private double currentWidth;
        /// <summary>
        /// Snapshots the model for modify checking, then records the starting state. The node is
        /// removed from and added back to the map.
        /// </summary>
        public void StartResize(Point point, bool isRight)
        {
            var preNodeModel = FileModifyCheckManager.GetInstance().GetPreModifiedNodeModel(NodeModel);
            FileModifyCheckManager.GetInstance().UpdateNodesModifyCheckPool(NodeModel?.MapModel, new List<NodeModel>() { preNodeModel });
            currentWidth = GetMinNodeWidth();
            rightResizing = isRight;
            startResizingPoint = new Point(point.X, point.Y);
            // The content width minus both side margins, which OnResize adjusts.
            _width = ContentRect.Size.Width - margin.X * 2;
            _x = Location.X;
            Map.RemoveVisual(this);
            Map.AddVisual(this);
        }

        /// <summary>
        /// Dragging the right edge adds the pointer offset to the width. Dragging the left edge
        /// subtracts it and moves x by it, so the right edge stays put: with _x 100 and _width 150,
        /// a drag of -20 gives x 80 and width 170.
        /// </summary>
        public void OnResize(Point point)
        {
            double offsetX = point.X - startResizingPoint.X;
            double x = _x;
            double width = _width;
            if (!rightResizing)
            {
                width = width - offsetX;
                x = x + offsetX;
            }
            else
            {
                width = width + offsetX;
            }
            // Widths below the base minimum plus both margins, or above 600, are ignored and the
            // last accepted width stays.
            if (width < MindBaseNode._minWidth + margin.X*2 || width > 600)
            {
                return;
            }
            Location = new Point(x, Location.Y);
            // The width is passed both as the layout width and as the lower bound, so the node
            // takes exactly that width unless content needs more.
            configContentText((int)width, (int)width);
            currentWidth = (int)width;
            this.Render();
        }

        /// <summary>
        /// Compares the final width with the saved or default one. Only on a change does it store
        /// the width under the current layout's key, clear NodeImageUploaded, save, lay out again
        /// and re-render the map. The modify check for local maps runs either way.
        /// </summary>
        public void EndResize()
        {
            int initwidth = GetMinNodeWidth();
            DataInstanceManager.DataTransactionChangeAction(() =>
            {
                if (initwidth != currentWidth)
                {
                    //更新数据库
                    NodeRepository nodeRepository = new NodeRepository(Map.DatabaseType);
                    string key = GetLayoutName();
                    nodeRepository.AddCustomContentWidth(key, (int)currentWidth, NodeModel);
                    NodeModel.NodeImageUploaded = false;
                    nodeRepository.SaveToDatabase(NodeModel);
                    configContentText((int)currentWidth);
                    Map.RenderWithFocusNode(this);
                }
                if (Map != null && Map.DatabaseType == DatabaseType.Local)
                {
                    FileModifyCheckManager.GetInstance().CheckFileModifyState(NodeModel?.MapModel, Map.DatabaseType, ModifyPriority.Medium);
                }
            });
        }

        /// <summary>
        /// Returns the width saved for the current layout, or 150, clamped between the base minimum
        /// plus both margins and 600; for example a saved 800 gives 600. It reads
        /// customContentWidth.Keys, so that dictionary must be non-null here.
        /// </summary>
        public int GetMinNodeWidth()
        {
            int currentWidth = 0;
            string name = GetLayoutName();//名字
            if (NodeModel.customContentWidth.Keys.Contains(name))
            {
                currentWidth = NodeModel.customContentWidth[name];
            }
            else
            {
                currentWidth = 150;
            }
            //宽度兼容处理，不能大于600，不小于minWidth
            currentWidth = Math.Max(currentWidth, (int)(MindBaseNode._minWidth + margin.X * 2));
            currentWidth = Math.Min(currentWidth, 600);
            return currentWidth;
        }

        /// <summary>
        /// With a formula button, the area starts at the button and reaches down to the node's
        /// bottom edge at the node's width. For example, a button at y 80 and a node at y 100 of
        /// height 40 give an area 60 high starting at y 80.
        /// </summary>
        public Rect GetEventArea()
        {
            if (FormulaBtn != null)
            {
                return new Rect(FormulaBtn.Location, new Size(Size.Width, Size.Height + Location.Y - FormulaBtn.Location.Y));
            }
            return new Rect(Location, Size);
        }

        /// <summary>
        /// Produces the key used in customContentWidth for the map's current layout; any layout not
        /// listed maps to "VertiLayout".
        /// </summary>
        public string GetLayoutName()
        {
            string name = "VertiLayout";
            if (NodeModel.MapModel.LayoutType == PageLayoutType.Classical)
            {
                name = "ClassicalLayout";//经典布局
            }
            else if (NodeModel.MapModel.LayoutType == PageLayoutType.HoriLayout)
            {
                name = "HoriLayout";//横向布局
            }
            else if (NodeModel.MapModel.LayoutType == PageLayoutType.VertiLayout)
            {
                name = "VertiLayout";//纵向布局
            }
            return name;
        }

        /// <summary>
        /// Same mapping for a given layout, used when moving a custom width between layouts.
        /// </summary>
        public string GetLayoutName(PageLayoutType pageLayoutType)
        {
            string name = "VertiLayout";
            if (pageLayoutType == PageLayoutType.Classical)
            {
                name = "ClassicalLayout";//经典布局
            }
            else if (pageLayoutType == PageLayoutType.HoriLayout)
            {
                name = "HoriLayout";//横向布局
            }
            else if (pageLayoutType == PageLayoutType.VertiLayout)
            {
                name = "VertiLayout";//纵向布局
            }
            return name;
        }

        /// <summary>
        /// Only replaces the working copy; NodeModel and the editor are not changed.
        /// </summary>
        public void ChangeText(string text)
        {
            _text = text;
        }

        /// <summary>
        /// Pulls formulas and plain text from the editor. The FormulaInfos setter rebuilds the
        /// model's formula list, and the Text setter writes NodeString.
        /// </summary>
        private void ReadTextEditorContent()
        {
            //read formula infos
            List<FormulaInfo> formulaInfos;
            string text;
            TextEditor.GetFormulaText(out formulaInfos, out text);
            //更新定位信息
            FormulaInfos = formulaInfos;
            Text = text;
        }

        /// <summary>
        /// Snapshots the model before changing it, as every setter here does. A null brush means
        /// the skin's text color and clears the model's color string. The node renders before
        /// saving; the modify check runs only when rendering, saving and the check are all
        /// requested.
        /// </summary>
        private void SetTextColor(SolidColorBrush textColor, bool needSaveData = true, bool needRender = true, bool needCheckModifyState = true)
        {
            var preNodeModel = FileModifyCheckManager.GetInstance().GetPreModifiedNodeModel(NodeModel);
            FileModifyCheckManager.GetInstance().UpdateNodesModifyCheckPool(NodeModel?.MapModel, new List<NodeModel>() { preNodeModel });

            if (textColor == null)
            {
                TextColor = new SolidColorBrush(SkinTextColor(GetNodeType()));
                NodeModel.TextColor = null;
            }
            else
            {
                TextColor = textColor;
                NodeModel.TextColor = ColorBrushToString(textColor);
            }
            if (needRender)
            {
                this.Render();
            }
            DataInstanceManager.DataTransactionChangeAction(() =>
            {
                if (needSaveData)
                {
                    SaveData();
                }
                if (needRender && needSaveData)
                {
                    if (needCheckModifyState && Map != null && Map.DatabaseType == DatabaseType.Local)
                    {
                        FileModifyCheckManager.GetInstance().CheckFileModifyState(NodeModel?.MapModel, Map.DatabaseType, ModifyPriority.Medium);
                    }
                }
            });
        }

        /// <summary>
        /// Writes the backing field directly, which matches the property since its setter has no
        /// side effects.
        /// </summary>
        private void SetBorderColor(SolidColorBrush borderColor, bool needSaveData = true, bool needRender = true, bool needCheckModifyState = true)
        {
            var preNodeModel = FileModifyCheckManager.GetInstance().GetPreModifiedNodeModel(NodeModel);
            FileModifyCheckManager.GetInstance().UpdateNodesModifyCheckPool(NodeModel?.MapModel, new List<NodeModel>() { preNodeModel });

            if (borderColor == null)
            {
                _borderColor = new SolidColorBrush(SkinBorderColor(GetNodeType()));
                NodeModel.BorderColor = null;
            }
            else
            {
                _borderColor = borderColor;
                NodeModel.BorderColor = ColorBrushToString(borderColor);
            }
            if (needRender)
            {
                this.Render();
            }
            if (needSaveData)
            {
                DataInstanceManager.DataTransactionChangeAction(() =>
                {
                    SaveData();
                    if (needCheckModifyState && Map != null && Map.DatabaseType == DatabaseType.Local)
                    {
                        FileModifyCheckManager.GetInstance().CheckFileModifyState(NodeModel?.MapModel, Map.DatabaseType, ModifyPriority.Medium);
                    }
                });
            }
        }

        /// <summary>
        /// A null brush restores the skin background and clears the model's ContentColor; the
        /// setter also updates the editor and caret.
        /// </summary>
        private void SetBackColor(SolidColorBrush backColor, bool needSaveData = true, bool needRender = true, bool needCheckModifyState = true)
        {
            var preNodeModel = FileModifyCheckManager.GetInstance().GetPreModifiedNodeModel(NodeModel);
            FileModifyCheckManager.GetInstance().UpdateNodesModifyCheckPool(NodeModel?.MapModel, new List<NodeModel>() { preNodeModel });

            if (backColor == null)
            {
                BackColor = new SolidColorBrush(SkinBackColor(GetNodeType()));
                NodeModel.ContentColor = null;
            }
            else
            {
                BackColor = backColor;
                NodeModel.ContentColor = ColorBrushToString(backColor);
            }
            if (needRender)
            {
                this.Render();
            }
            if (needSaveData)
            {
                DataInstanceManager.DataTransactionChangeAction(() =>
                {
                    SaveData();
                    if (needCheckModifyState && Map != null && Map.DatabaseType == DatabaseType.Local)
                    {
                        FileModifyCheckManager.GetInstance().CheckFileModifyState(NodeModel?.MapModel, Map.DatabaseType, ModifyPriority.Medium);
                    }
                });
            }
        }

        /// <summary>
        /// Does nothing when the typeface equals the current one. A null typeface or the default
        /// drawer's typeface switches to the default drawer and clears the model's font name and
        /// style if they were set; any other typeface is stored by family source and style index.
        /// </summary>
        private void SetFont(Typeface font, int fontStyleIndex, bool needRefreshMap, bool needSaveData = true, bool needCheckModifyState = true)
        {
            if (FontUtil.TypeFaceEquals(font, Font))
            {
                return;
            }
            var preNodeModel = FileModifyCheckManager.GetInstance().GetPreModifiedNodeModel(NodeModel);
            FileModifyCheckManager.GetInstance().UpdateNodesModifyCheckPool(NodeModel?.MapModel, new List<NodeModel>() { preNodeModel });

            bool needSaveChanges = false;
            //获取绘制器
            NodeRender nodeRender = NodeRender.GetInstance();
            GlyphRunTextDrawer textDrawer = null;
            if (font == null || FontUtil.TypeFaceEquals(nodeRender.DefaultDrawer.Typeface, font))
            {
                textDrawer = nodeRender.DefaultDrawer;
                Font = textDrawer.Typeface;
                if (!string.IsNullOrEmpty(NodeModel.FontName))
                {
                    NodeModel.FontName = "";
                    NodeModel.FontStyle = 0;
                    needSaveChanges = true;
                }
            }
            else
            {
                Font = font;
                textDrawer = nodeRender.FindTextDrawer(font);
                NodeModel.FontName = font.FontFamily.Source;
                NodeModel.FontStyle = fontStyleIndex;
                needSaveChanges = true;
            }

            // Only a custom typeface with no cached drawer reaches this: a drawer is created and
            // cached, or the default drawer is used when creation fails.
            if (textDrawer == null)
            {
                var defaultLineGap = FontUtil.DefaultLineGap;
                textDrawer = GlyphRunTextDrawer.Create(font, fontStyleIndex, defaultLineGap);
                if (textDrawer != null)
                {
                    nodeRender.AddTextDrawer(textDrawer);
                }
                else
                {
                    textDrawer = nodeRender.DefaultDrawer;
                }
            }
            // After the drawer changes, the content is laid out again at the saved or default
            // width so the node size follows the new glyph metrics.
            TextEditor.SetTextDrawer(textDrawer);
            configContentText(GetMinNodeWidth());
            if (needRefreshMap)
            {
                Map.RenderWithFocusNode(this);
            }
            if (needSaveChanges && needSaveData)
            {
                DataInstanceManager.DataTransactionChangeAction(() =>
                {
                    SaveData();
                    if (needCheckModifyState && Map != null && Map.DatabaseType == DatabaseType.Local)
                    {
                        FileModifyCheckManager.GetInstance().CheckFileModifyState(NodeModel?.MapModel, Map.DatabaseType, ModifyPriority.Medium);
                    }
                });
            }
        }

        /// <summary>
        /// Does nothing when the size is unchanged. The model stores 0 for the default size or any
        /// size under 8, and otherwise the integer part: 10.5 stores 10 while the editor shows
        /// 10.5, and 5 stores 0 while the editor shows the default size.
        /// </summary>
        private void SetFontSize(double fontSize, bool needRefreshMap, bool needSaveData = true, bool needCheckModifyState = true)
        {
            if (FontSize == fontSize)
            {
                return;
            }
            var preNodeModel = FileModifyCheckManager.GetInstance().GetPreModifiedNodeModel(NodeModel);
            FileModifyCheckManager.GetInstance().UpdateNodesModifyCheckPool(NodeModel?.MapModel, new List<NodeModel>() { preNodeModel });
            bool needSaveChanges = false;
            //获取绘制器
            NodeRender nodeRender = NodeRender.GetInstance();
            if (fontSize == FontUtil.DefaultFontSize)
            {
                NodeModel.FontSize = 0;
                needSaveChanges = true;
            }
            else if (fontSize < 8)
            {
                NodeModel.FontSize = 0;
                fontSize = FontUtil.DefaultFontSize;
                needSaveChanges = true;
            }
            else
            {
                NodeModel.FontSize = (int)fontSize;
                needSaveChanges = true;
            }
            FontSize = fontSize;
            configContentText(GetMinNodeWidth());//内容文字宽度重置
            if (needRefreshMap)
            {
                Map.RenderWithFocusNode(this);
            }
            if (needSaveChanges && needSaveData)
            {
                DataInstanceManager.DataTransactionChangeAction(() =>
                {
                    SaveData();
                    if (needCheckModifyState && Map != null && Map.DatabaseType == DatabaseType.Local)
                    {
                        FileModifyCheckManager.GetInstance().CheckFileModifyState(NodeModel?.MapModel, Map.DatabaseType, ModifyPriority.Medium);
                    }
                });
            }
        }

        /// <summary>
        /// Does nothing when the alignment is unchanged; otherwise it updates the model, editor and
        /// layout, renders and always saves. Justify has no model value and is stored as Unknown.
        /// </summary>
        private void SetAlignment(TextAlignment alignment, bool needCheckModifyState = true)
        {
            if (_textAlignment != alignment)
            {
                var preNodeModel = FileModifyCheckManager.GetInstance().GetPreModifiedNodeModel(NodeModel);
                FileModifyCheckManager.GetInstance().UpdateNodesModifyCheckPool(NodeModel?.MapModel, new List<NodeModel>() { preNodeModel });
                _textAlignment = alignment;
                switch (alignment)
                {
                    case TextAlignment.Left:
                        NodeModel.Alignment = MMTextAlignment.Left;
                        break;

                    case TextAlignment.Right:
                        NodeModel.Alignment = MMTextAlignment.Right;
                        break;

                    case TextAlignment.Center:
                        NodeModel.Alignment = MMTextAlignment.Center;
                        break;

                    default:
                        NodeModel.Alignment = MMTextAlignment.Unknown;
                        break;
                }
                if (TextEditor != null)
                {
                    TextEditor.Alignment = _textAlignment;
                }
                configContentText(GetMinNodeWidth());
                this.Render();
                DataInstanceManager.DataTransactionChangeAction(() =>
                {
                    SaveData();
                    if (needCheckModifyState && Map != null && Map.DatabaseType == DatabaseType.Local)
                    {
                        FileModifyCheckManager.GetInstance().CheckFileModifyState(NodeModel?.MapModel, Map.DatabaseType, ModifyPriority.Medium);
                    }
                });
            }
        }

        /// <summary>
        /// Acts only when the map has an undo manager; without one nothing changes. The undo brush
        /// is parsed from the model's current string before the change runs.
        /// </summary>
        public void SetBackColorWithUndo(SolidColorBrush backColor, bool needSaveData = true, bool needRender = true, bool needCheckModifyState = true)
        {
            if (Map.MapModel.UndoMG != null)
            {
                SolidColorBrush undoColor = ColorBrushFromString(NodeModel.ContentColor);
                Map.MapModel.UndoMG.RunAndRegisterUndoAction(() =>
                {
                    SetBackColor(backColor, needSaveData, needRender, needCheckModifyState);
                },
                () =>
                {
                    SetBackColor(undoColor, needSaveData, needRender, needCheckModifyState);
                });
            }
        }

        /// <summary>
        /// Same pattern for the text color: the prior color is read from the model before the new
        /// one is applied.
        /// </summary>
        public void SetTextColorWithUndo(SolidColorBrush textColor, bool needSaveData = true, bool needRender = true, bool needCheckModifyState = true)
        {
            if (Map.MapModel.UndoMG != null)
            {
                SolidColorBrush undoColor = ColorBrushFromString(NodeModel.TextColor);
                Map.MapModel.UndoMG.RunAndRegisterUndoAction(() =>
                {
                    SetTextColor(textColor, needSaveData, needRender, needCheckModifyState);
                },
                () =>
                {
                    SetTextColor(undoColor, needSaveData, needRender, needCheckModifyState);
                });
            }
        }

        /// <summary>
        /// Same pattern for the border color.
        /// </summary>
        public void SetBorderColorWithUndo(SolidColorBrush borderColor, bool needSaveData = true, bool needRender = true, bool needCheckModifyState = true)
        {
            if (Map.MapModel.UndoMG != null)
            {
                SolidColorBrush undoColor = ColorBrushFromString(NodeModel.BorderColor);
                Map.MapModel.UndoMG.RunAndRegisterUndoAction(() =>
                {
                    SetBorderColor(borderColor, needSaveData, needRender, needCheckModifyState);
                },
                () =>
                {
                    SetBorderColor(undoColor, needSaveData, needRender, needCheckModifyState);
                });
            }
        }

        /// <summary>
        /// The undo typeface comes from the model, so a node without a custom font gets null back
        /// on undo, which SetFont treats as the default font.
        /// </summary>
        public void SetFontWithUndo(Typeface font, int fontStyleIndex, bool needRefreshMap, bool needSaveData = true, bool needCheckModifyState = true)
        {
            if (Map.MapModel.UndoMG != null)
            {
                Typeface undoFont = LoadTypeFace(NodeModel);
                int undoFontStyleIndex = NodeModel.FontStyle;
                Map.MapModel.UndoMG.RunAndRegisterUndoAction(() =>
                {
                    SetFont(font, fontStyleIndex, needRefreshMap, needSaveData, needCheckModifyState);
                },
                () =>
                {
                    SetFont(undoFont, undoFontStyleIndex, needRefreshMap, needSaveData, needCheckModifyState);
                });
            }
        }

        public void SetFontSizeWithUndo(double fontSize, bool needRefreshMap, bool needSaveData = true, bool needCheckModifyState = true)
        {
            if (Map.MapModel.UndoMG != null)
            {
                // A stored size under 8 means the default, so the undo size is mapped to the
                // default and undo stores 0 in the model again.
                double undoFontSize = NodeModel.FontSize;
                if (undoFontSize < 8)
                {
                    undoFontSize = FontUtil.DefaultFontSize;
                }
                Map.MapModel.UndoMG.RunAndRegisterUndoAction(() =>
                {
                    SetFontSize(fontSize, needRefreshMap, needSaveData, needCheckModifyState);
                },
                () =>
                {
                    SetFontSize(undoFontSize, needRefreshMap, needSaveData, needCheckModifyState);
                });
            }
        }

        public void SetAlignmentWithUndo(TextAlignment alignment, bool needCheckModifyState = true)
        {
            if (Map.MapModel.UndoMG != null)
            {
                // The prior alignment is derived from the model through LoadTextAlignment.
                TextAlignment undoAligment = LoadTextAlignment(NodeModel);
                SolidColorBrush undoColor = ColorBrushFromString(NodeModel.BorderColor);
                Map.MapModel.UndoMG.RunAndRegisterUndoAction(() =>
                {
                    SetAlignment(alignment, needCheckModifyState);
                },
                () =>
                {
                    SetAlignment(undoAligment, needCheckModifyState);
                });

            }
        }

        /// <summary>
        /// Marks the node and editor as editing. Formula processing is off for the root node and on
        /// for others, and the map becomes the editor's container with this node as its current
        /// edit node. All text is selected before rendering.
        /// </summary>
        public void StartEdting()
        {
            IsEditing = true;
            TextEditor.IsEdting = true;
            if (Map != null)
            {
                if (Map.RootNode == this)
                {
                    TextEditor.FormulaProgressEnable = false;
                }
                else
                {
                    TextEditor.FormulaProgressEnable = true;//节点内容级联功能
                }
                TextEditor.Container = Map;
                Map.CurrentEditNode = this;
                TextEditor.SelectAll(); //全选当前编辑框内容
                CheckCanInsertFormula();//检测当前是否可以插入公式，并向编辑器提交判断
                Map.HideNewBtn();
            }
            Map.HideNewBtn();
            this.Render();
        }

        /// <summary>
        /// Snapshots the model, reads the editor content back into it and clears the editing flags.
        /// A node with no map, or whose map identifier differs from the map's, is saved and left
        /// without changing focus or rendering.
        /// </summary>
        public void EndEdting(bool needFocus = true)
        {
            var preNodeModel = FileModifyCheckManager.GetInstance().GetPreModifiedNodeModel(NodeModel);
            FileModifyCheckManager.GetInstance().UpdateNodesModifyCheckPool(NodeModel?.MapModel, new List<NodeModel>() { preNodeModel });

            ReadTextEditorContent();
            IsEditing = false;
            TextEditor.IsEdting = false;
            if ((Map == null) || (!Map.MapModel.Identifier.Equals(NodeModel.MapIdentifier)))
            {
                DataInstanceManager.DataTransactionChangeAction(() =>
                {
                    SaveData();
                    if (Map != null && Map.DatabaseType == DatabaseType.Local)
                    {
                        FileModifyCheckManager.GetInstance().CheckFileModifyState(NodeModel?.MapModel, Map.DatabaseType, ModifyPriority.Medium);
                    }
                });
                return;
            }
            // Focus moves back to the map so keyboard input leaves the editor once editing ends.
            var item = Keyboard.FocusedElement;
            //更新
            Map.Focus();//map获得焦点
            Keyboard.Focus(Map);

            Map.CurrentEditNode = null;
            CheckCanInsertFormula();//检测当前编辑器位置是否可以插入公式
            item = Keyboard.FocusedElement;
            // Collapses the stored selection to its start point.
            NodeModel.SelectLocationEnd = NodeModel.SelectLocationStart;
            DataInstanceManager.DataTransactionChangeAction(() =>
            {
                SaveData();
                if (Map != null && Map.DatabaseType == DatabaseType.Local)
                {
                    FileModifyCheckManager.GetInstance().CheckFileModifyState(NodeModel?.MapModel, Map.DatabaseType, ModifyPriority.Medium);
                }
                // Runs in the same transaction so a changed root text also renames the map.
                UpdateMapModelName();
            });

            // Nothing is rendered when the parent hides its children.
            if (NodeModel?.ParentNodeModel?.HideSubNode == true)
            {
                //折叠时不渲染
                return;
            }
            // With needFocus the map re-renders around this node; otherwise the whole map is
            // rendered.
            if (needFocus)
            {
                Map.RenderWithFocusNode(this);
            }
            else
            {
                Map.Render();
            }
        }

        /// <summary>
        /// 节点数据保存到节点模型中
        /// </summary>
        public override void SaveData()
        {
            // Rebuilds the model's links from the editor's current links, leaving null when the
            // editor has none. A conversion error shows a message on the UI thread through the
            // dispatcher and keeps the links converted so far; the base save runs afterwards
            // either way.
            NodeModel.LinkModels = null;
            if (TextEditor.LinkInfos != null)
            {
                try
                {
                    NodeModel.LinkModels = new ObservableCollection<LinkModel>();
                    foreach (var linkInfo in TextEditor.LinkInfos)
                    {
                        NodeModel.LinkModels.Add(TextEditor.ConvertLinkInfoToLinkModel(linkInfo));
                    }
                }
                catch (Exception e)
                {
                    Action action = (() =>
                    {
                        TrackedMessage message = new TrackedMessage("保存链接数据失败！", MessageType.Error, e);
                        EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(message);
                        MessageBox.Show(e.Message);
                    });
                    Dispatcher.Invoke(action);
                }
            }
            base.SaveData();
        }

        /// <summary>
        /// Acts only for the map's root node. The map name becomes the node text cut to 50
        /// characters, or a fixed placeholder when the text is empty; a 60-character text gives its
        /// first 50. Nothing happens when the name is unchanged.
        /// </summary>
        public void UpdateMapModelName()
        {
            NodeModel nodeModel = NodeModel;
            if (nodeModel == null || nodeModel?.MapModel == null)
            {
                return;
            }
            MapModel mapModel = nodeModel.MapModel;
            if (!mapModel.RootNodeIdentifier.Equals(nodeModel.Identifier))
            {
                return;
            }
            //修改文件名
            string name = nodeModel.NodeString;
            if (string.IsNullOrEmpty(name))
            {
                name = "未命名";
            }
            if (name.Length > 50)
            {
                name = name.Substring(0, 50);
            }
            if (mapModel.Name.Equals(name))
            {
                return;
            }
            mapModel.Name = name;
            // Raises the map's modify priority to at least High, never lowering it, and stamps the
            // modify time.
            if (mapModel.ModifyPriority < ModifyPriority.High)
            {
                mapModel.ModifyPriority = ModifyPriority.High;
            }
            mapModel.ModifyTime = Utils.GetCurrentTimeStamp();

            // Map names are saved through the local repository regardless of the map's database
            // type, and the workspace modify time is updated too.
            DataInstanceManager.DataTransactionChangeAction(() =>
            {
                MapRepository mapRepository = new MapRepository(DatabaseType.Local);
                mapRepository.SaveToDatabase(mapModel);
                mapRepository.UpdateMapsWorkspaceModifyTime(mapModel, true);//更新map的工作区时间
            });
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<MapNameChangedEvent>().Publish(mapModel);
        }

        public void InsertLatex(string latex, int movefor, FormulaCommons.Range replaceRange = default(FormulaCommons.Range), bool isAssoicate = false)
        {
            // The caller gives a range as start and end, while LatexInfo takes start and length; a
            // range from 3 to 7 becomes start 3, length 4.
            LatexInfo latexInfo = new LatexInfo(latex, new FormulaCommons.Range(replaceRange.Start, replaceRange.End - replaceRange.Start), movefor);
            TextEditor.InsertFormulaWithUndo(latexInfo, isAssoicate);
        }

        public void InsertStr(string str, FormulaCommons.Range replaceRange)
        {
            // Same start-and-end to start-and-length conversion for plain text.
            TextEditor.InsertTextWithUndo(str, new FormulaCommons.Range(replaceRange.Start, replaceRange.End - replaceRange.Start));
        }

        /// <summary>
        /// Selection and hover changes redraw only the frame and outline, with renderEditor false,
        /// so the editor is not laid out again.
        /// </summary>
        public override void Select()
        {
            base.Select();
            this.Render(false);
        }

        public override void UnSelect()
        {
            base.UnSelect();
            this.Render(false);
        }

        public override void Hover()
        {
            base.Hover();
            this.Render(false);
        }

        public override void UnHover()
        {
            base.UnHover();
            this.Render(false);
        }

        /// <summary>
        /// Skipped entirely while DisableRender is set. When selected or hovered, an outline is
        /// drawn first in half-transparent blue, one unit thinner when selected; then the content
        /// rectangle with background and border. The editor is placed inside the margins and
        /// rendered only when renderEditor is true.
        /// </summary>
        public override void Render(bool renderEditor = true)
        {
            if (DisableRender)
            {
                return;
            }
            using (DrawingContext context = RenderOpen())
            {
                MaterialDrawer materialDrawer = NodeRender.GetInstance().MaterialDrawer;
                if (Selected || Hovered)
                {
                    double penwidth = _hoverGap;
                    Brush penBrush = null;
                    if (Selected)
                    {
                        penwidth = _hoverGap - 1;
                        penBrush = new SolidColorBrush(Color.FromArgb(130, 100, 130, 240));
                    }
                    else
                    {
                        penBrush = new SolidColorBrush(Color.FromArgb(130, 68, 192, 255));
                    }
                    Rect rect = getBorderRect(penwidth);
                    // Guidelines align the drawn edges to device pixels so thin lines stay sharp.
                    context.PushGuidelineSet(GenerateGuidelines(rect.Location, rect.Size));
                    // Freezing makes the brush and pen unmodifiable, which lets WPF use them
                    // without tracking changes.
                    if (penBrush.CanFreeze)
                    {
                        penBrush.Freeze();
                    }
                    Pen pen = new Pen(penBrush, penwidth);
                    if (pen.CanFreeze)
                    {
                        pen.Freeze();
                    }
                    materialDrawer.DrawRoundedRectangle(rect, _BorderRadius, Brushes.Transparent, pen, context);
                }
                Point location = this.ContentRect.Location;
                Size size = this.ContentRect.Size;
                
                context.PushGuidelineSet(GenerateGuidelines(location, size));
                Pen borderPen = new Pen(BorderColor, BorderWidth);
                if (borderPen.CanFreeze)
                {
                    borderPen.Freeze();
                }
                //绘制外边框
                materialDrawer.DrawRoundedRectangle(this.ContentRect, _BorderRadius, BackColor, borderPen, context);
            }
            // Only the map's root with no parent draws its text box with a shadow.
            if (Map != null && this == Map.RootNode && ParentNode == null)
            {
                //根节点外部文字框添加阴影，以便区分文件大纲区和思维导图
                TextEditor.ShouldDrawShadow = true;
            }
            else
            {
                TextEditor.ShouldDrawShadow = false;
            }

            if (renderEditor)
            {
                TextEditor.Location = new Point(ContentRect.Location.X + margin.X, ContentRect.Location.Y + margin.Y);
                TextEditor.Render(m_contentSize);
            }
            base.Render();
        }



        /// <summary>
        /// Draws into a caller-supplied context without hover or selection outlines and with a
        /// fixed corner radius of 5.0. The guideline set pushed at the start is popped before the
        /// base class draws.
        /// </summary>
        public override void RenderInContext(DrawingContext context)
        {
            MaterialDrawer materialDrawer = NodeRender.GetInstance().MaterialDrawer;
            Point location = ContentRect.Location;
            Size size = ContentRect.Size;
            context.PushGuidelineSet(GenerateGuidelines(location, size));
            Pen pen = new Pen(BorderColor, BorderWidth);
            if (pen.CanFreeze)
            {
                pen.Freeze();
            }
            materialDrawer.DrawRoundedRectangle(ContentRect, 5.0, BackColor, pen, context);

            //绘制文本编辑器
            TextEditor.Location = new Point(ContentRect.Location.X + margin.X, ContentRect.Location.Y + margin.Y);
            TextEditor.RenderInContext(context, m_contentSize);
            context.Pop();
            base.RenderInContext(context);
        }

        /// <summary>
        /// In the vertical layout the connector starts at the bottom center, and in the horizontal
        /// layout at the right middle; for any other layout both coordinates stay 0. For example,
        /// Location (100, 50) with width 80 and height 30 in the vertical layout gives (140, 80).
        /// </summary>
        public override Point GetDrawLineStartPoint()
        {
            double x = 0;//起始点X位置
            double y = 0;//起始点y位置
            if (Map.MapModel.LayoutType == Business.Enum.PageLayoutType.VertiLayout)
            {
                //以下方中线为起点
                x = Width / 2 + Location.X;
                y = Location.Y + Height;
            }
            else if (Map.MapModel.LayoutType == Business.Enum.PageLayoutType.HoriLayout)
            {
                x = Location.X + Width;
                y = Location.Y + Height / 2;
            }
            x = Math.Round(x);
            y = Math.Round(y);
            return new Point((int)x, y);
        }

        /// <summary>
        /// In the vertical layout the connector ends at the top center, and in the horizontal
        /// layout at the left middle; other layouts give (0, 0). Coordinates are rounded to whole
        /// numbers.
        /// </summary>
        public override Point GetDrawLineEndPoint()
        {
            double x = 0;//终点X位置
            double y = 0;//终点y位置
            if (Map.MapModel.LayoutType == Business.Enum.PageLayoutType.VertiLayout)
            {
                //以上方中线为终点
                x = Width / 2 + Location.X;
                y = Location.Y;
            }
            else if (Map.MapModel.LayoutType == Business.Enum.PageLayoutType.HoriLayout)
            {
                x = Location.X;
                y = Location.Y + Height / 2;
            }
            x = Math.Round(x);
            y = Math.Round(y);
            return new Point((int)x, y);
        }
    }
}
