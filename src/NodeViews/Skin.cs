/*
 * Holds the appearance settings of the node view widgets and turns them into drawable resources. A
 * Skin comes from its constructor (system colours), from embedded XML (Default, Minimalistic) or
 * from a directory (Load). After XML loading, Schematic.ReplaceExpressionParameters must run so
 * that each Area, ImagePadding and NodeSkin has its Actual* expressions; their Get* methods later
 * substitute per-node parameters into these and evaluate them. Colours are kept as HTML strings
 * for XML attributes and exposed as Color wrappers for the property grid, while the Skin-level
 * colour setters raise ColorChanged. Boiler plate images are applied by building an off-screen
 * Schematic view whose four sample nodes are added in a fixed order and passing it to
 * BoilerPlateBitmaps.
 */
namespace Dorvara.Gui.NodeViews {

  using System;
  using System.Collections.Generic;
  using System.ComponentModel;
  using System.Drawing;
  using System.Drawing.Drawing2D;
  using System.Drawing.Imaging;
  using System.IO;
  using System.Linq;
  using System.Reflection;
  using System.Xml;
  using System.Xml.Serialization;

  using Dorvara.Gui.NodeViews.AreaDrawers;
  using Dorvara.Utilities;
  using Dorvara.Utilities.Serialization;

  using Bitmap = System.Drawing.Bitmap;
  using Color = System.Drawing.Color;


  /// <summary>
  /// This is the topmost class in the skin object hierarchy that allows
  /// control over the appearance of a NodeView widget.
  /// </summary>
  [XmlRoot]
  public class Skin {
    /// <summary>
    /// Backing state for the Skin-level colour properties; UseSystemColors writes these fields
    /// directly, while each property setter raises ColorChanged on its own.
    /// </summary>
    Color borderHighlightColor;
    Color borderShadowColor;
    Color backgroundColor;
    Color foregroundColor;
    Color controlBackgroundColor;
    Color toolBarBackgroundColor;
    Color toolBarForegroundColor;
    Color gridColor;
    /// <summary>
    /// Horizontal gap, before scaling, between the internal port columns and the boiler plate
    /// nodes; UpdateBoilerPlateSchematicViewNodeLayout adds it once on each side of the node column
    /// when it computes the view width.
    /// </summary>
    const int NodesPadding = 20;
    /// <summary>
    /// Vertical gap between stacked boiler plate nodes; at zero, each collapsed sample sits
    /// directly below the one above it.
    /// </summary>
    const int VerticalNodesPadding = 0;
    /// <summary>
    /// Derived matrix: the IconColorMatrix setter rebuilds it from TintedGrayscaleColorMatrix every
    /// time, so earlier icon matrices never build up in it.
    /// </summary>
    ColorMatrix iconGrayScaleColorMatrix = Utilities.TintedGrayscaleColorMatrix;
    /// <summary>
    /// A new ColorMatrix is the identity matrix, so icon colours are unchanged until
    /// IconColorMatrix is assigned.
    /// </summary>
    ColorMatrix iconColorMatrix = new ColorMatrix();

    /// <summary>
    /// Creates a Skin object containing default color values.  For a default
    /// Skin object, the schematic configuration is assigned as well.
    /// </summary>
    public Skin() {
      // The sub-skins are created before UseSystemColors because SetScrollBarColorsFromBackground
      // writes into ScrollBar and its arrow and thumb sub-skins; if the order were swapped, that
      // call would dereference a null ScrollBar.
      Schematic = new SchematicSkin();
      Tree = new TreeSkin();
      CategoryList = new CategoryListSkin();
      ScrollBar = new ScrollBarSkin();
      UseSystemColors();
    }

    public SchematicSkin Schematic { get; set; }

    public TreeSkin Tree { get; set; }

    /// <summary>
    /// Specifies how the category content display area is subdivided when a node category is expanded.
    /// 
    /// If ShowScrollbar is true for the category, then (from top to bottom) it consists of the following:
    /// - a scrollbar control that has its top and bottom defined by ScrollbarAreaTop and ScrollbarAreaBottom
    /// - a thin empty area the size of FooterSize
    /// - the category footer control the size of HeaderSize
    /// - the area where nodes are displayed
    /// 
    /// The exact dimensions of each area are implied by the schematic properties of the views.
    /// </summary>
    public CategoryListSkin CategoryList { get; set; }

    
    /// <summary>
    /// SetScrollBarColorsFromBackground recalculates every colour of this sub-skin, and
    /// UseSystemColors calls it, so colours set here are replaced the next time either method runs;
    /// only Width survives.
    /// </summary>
    public ScrollBarSkin ScrollBar {
      get;
      set;
    }
    
    /// <summary>
    /// The scroll bar colors are computed from the background color based on the hue and saturation of the background color.
    /// </summary>
    public void SetScrollBarColorsFromBackground() {
      // Keeps the hue and saturation of BackgroundColor and replaces only the brightness with a
      // fixed level for each part, so every scroll bar part is a shade of the canvas colour.
      // IsDarkTheme decides which of the two tables of levels is used.
      var c = BackgroundColor;
      float h = c.GetHue(), s = c.GetSaturation(), l = c.GetBrightness();
      
      // Example: the default LightGray background (211,211,211) has GetBrightness 211/255 ≈ 0.83,
      // which is not below 0.5, so the light branch runs. Its saturation is 0, so the parts differ
      // only in brightness.
      if (IsDarkTheme) {
        // Dark table: all levels stay between 0.06 and 0.48. ArrowOver's arrow (0.48) is the
        // brightest part, and the three pressed borders share the darkest level (0.06).
        ScrollBar.BackgroundSystemColor           = Dorvara.Utilities.Color.ConvertHsvToRgb(h, s, 0.24f);
        ScrollBar.BorderSystemColor               = Dorvara.Utilities.Color.ConvertHsvToRgb(h, s, 0.06f);
        ScrollBar.ScrollingBackgroundSystemColor  = Dorvara.Utilities.Color.ConvertHsvToRgb(h, s, 0.18f);
      
        ScrollBar.ArrowHot.ArrowSystemColor       = Dorvara.Utilities.Color.ConvertHsvToRgb(h, s, 0.39f);
        ScrollBar.ArrowHot.BorderSystemColor      = Dorvara.Utilities.Color.ConvertHsvToRgb(h, s, 0.18f);
        ScrollBar.ArrowOver.ArrowSystemColor      = Dorvara.Utilities.Color.ConvertHsvToRgb(h, s, 0.48f);
        ScrollBar.ArrowOver.BorderSystemColor     = Dorvara.Utilities.Color.ConvertHsvToRgb(h, s, 0.36f);
        // Copies a colour computed above instead of recomputing it, so this line must stay after
        // ScrollingBackgroundSystemColor. The ThumbOver and ThumbPressed lines likewise reuse
        // ArrowHot and ScrollingBackground and must follow them.
        ScrollBar.ArrowPressed.ArrowSystemColor   = ScrollBar.ScrollingBackgroundSystemColor;
        ScrollBar.ArrowPressed.BorderSystemColor  = Dorvara.Utilities.Color.ConvertHsvToRgb(h, s, 0.06f);
      
        ScrollBar.ThumbHotState.BackgroundSystemColor = Dorvara.Utilities.Color.ConvertHsvToRgb(h, s, 0.39f);
        ScrollBar.ThumbHotState.BorderSystemColor     = Dorvara.Utilities.Color.ConvertHsvToRgb(h, s, 0.30f);
        ScrollBar.ThumbOverState.BackgroundSystemColor  = ScrollBar.ArrowHot.ArrowSystemColor;
        ScrollBar.ThumbOverState.BorderSystemColor      = ScrollBar.ArrowHot.BorderSystemColor;
        ScrollBar.ThumbPressedState.BackgroundSystemColor = ScrollBar.ScrollingBackgroundSystemColor;
        ScrollBar.ThumbPressedState.BorderSystemColor     = Dorvara.Utilities.Color.ConvertHsvToRgb(h, s, 0.06f);
      } else {
        // Light table: levels run from 0.10 to 0.85. Here ScrollingBackground (0.85) is lighter
        // than Background (0.70), the reverse of the dark table, where it is 0.18 against 0.24.
        ScrollBar.BackgroundSystemColor           = Dorvara.Utilities.Color.ConvertHsvToRgb(h, s, 0.70f);
        ScrollBar.BorderSystemColor               = Dorvara.Utilities.Color.ConvertHsvToRgb(h, s, 0.60f);
        ScrollBar.ScrollingBackgroundSystemColor  = Dorvara.Utilities.Color.ConvertHsvToRgb(h, s, 0.85f);
      
        ScrollBar.ArrowHot.ArrowSystemColor       = Dorvara.Utilities.Color.ConvertHsvToRgb(h, s, 0.80f);
        ScrollBar.ArrowHot.BorderSystemColor      = Dorvara.Utilities.Color.ConvertHsvToRgb(h, s, 0.50f);
        ScrollBar.ArrowOver.ArrowSystemColor      = Dorvara.Utilities.Color.ConvertHsvToRgb(h, s, 0.75f);
        ScrollBar.ArrowOver.BorderSystemColor     = Dorvara.Utilities.Color.ConvertHsvToRgb(h, s, 0.30f);
        // As in the dark branch, these copies depend on the lines above them having run first.
        ScrollBar.ArrowPressed.ArrowSystemColor   = ScrollBar.ScrollingBackgroundSystemColor;
        ScrollBar.ArrowPressed.BorderSystemColor  = Dorvara.Utilities.Color.ConvertHsvToRgb(h, s, 0.10f);
      
        ScrollBar.ThumbHotState.BackgroundSystemColor = Dorvara.Utilities.Color.ConvertHsvToRgb(h, s, 0.80f);
        ScrollBar.ThumbHotState.BorderSystemColor     = Dorvara.Utilities.Color.ConvertHsvToRgb(h, s, 0.50f);
        ScrollBar.ThumbOverState.BackgroundSystemColor  = ScrollBar.ArrowHot.ArrowSystemColor;
        ScrollBar.ThumbOverState.BorderSystemColor      = ScrollBar.ArrowHot.BorderSystemColor;
        ScrollBar.ThumbPressedState.BackgroundSystemColor = ScrollBar.ScrollingBackgroundSystemColor;
        ScrollBar.ThumbPressedState.BorderSystemColor     = Dorvara.Utilities.Color.ConvertHsvToRgb(h, s, 0.10f);
      }
    }

    /// <summary>
    /// Assigns the default system colors to NodeView.
    /// </summary>
    public void UseSystemColors() {
      // Writes the fields directly instead of going through the properties, so ColorChanged fires
      // once at the end rather than once per colour. The Skin-level colours other than
      // BorderHighlightColor are XmlIgnore, so a deserialized Skin keeps the values this method
      // sets from its constructor.
      borderHighlightColor = SystemColors.ButtonHighlight;
      borderShadowColor = SystemColors.ButtonShadow;
      // Both derivations below read this background, one for the scroll bar colours and one for
      // GridColor, so they must come after this assignment.
      backgroundColor = Color.LightGray;
      foregroundColor = SystemColors.WindowText;
      controlBackgroundColor = SystemColors.Control;
      toolBarBackgroundColor = Color.White;
      toolBarForegroundColor = SystemColors.Control;
      // Creates a new 9-pixel Font on every call. Font is XmlIgnore, so a deserialized Skin keeps
      // the font set here by its constructor.
      Font = new Font("Myriad", 9, GraphicsUnit.Pixel);
      SetScrollBarColorsFromBackground();
      UpdateGridColorFromBackgroundColor();
      OnColorChanged();
    }

    /// <summary>
    /// Specifies the font to be used for node text unless overridden at the node level.
    /// </summary>
    [XmlIgnore]
    [System.ComponentModel.Browsable(false)]
    public Font Font { get; set; }

    /// <summary>
    /// Specifies the color used to perform a 3D effect by NodeView.  Most commonly, this
    /// color is used as the upper and left border color in the schematic view.
    /// </summary>
    public Color BorderHighlightColor
    {
      // Each colour setter stores the value and raises ColorChanged without comparing it with the
      // old value, so assigning the same colour again still raises the event.
      get { return borderHighlightColor; }
      set { borderHighlightColor = value; OnColorChanged(); }
    }

    /// <summary>
    /// Specifies the color used to perform a 3D effect by NodeView.  Most commonly, this
    /// color is used as the lower and right border color in the schematic view.
    /// </summary>
    [XmlIgnore]
    public Color BorderShadowColor
    {
      get { return borderShadowColor; }
      set { borderShadowColor = value; OnColorChanged(); }
    }

    /// <summary>
    /// Specifies the color used for the schematic view's background.</summary>
    [XmlIgnore]
    public Color BackgroundColor
    {
      get { return backgroundColor; }
      // Recomputes GridColor from the new background, so any grid colour set earlier is replaced
      // on every BackgroundColor change. Scroll bar colours are not recomputed here;
      // SetScrollBarColorsFromBackground has to be called for them.
      set { backgroundColor = value; UpdateGridColorFromBackgroundColor(); OnColorChanged(); }
    }

    /// <summary>
    /// Checks whether the theme uses a dark background color.
    /// </summary>
    [XmlIgnore]
    public bool IsDarkTheme {
      // Example: LightGray (211) gives 0.83 and counts as light; DimGray (105,105,105) gives about
      // 0.41 and counts as dark. SetScrollBarColorsFromBackground chooses its brightness table
      // from this value.
      get { return BackgroundColor.GetBrightness() < 0.5; }
    }
    
    /// <summary>
    /// Specifies the color used to color text in the schematic view.
    /// </summary>
    [XmlIgnore]
    public Color ForegroundColor
    {
      get { return foregroundColor; }
      set { foregroundColor = value; OnColorChanged(); }
    }


    
    /// <summary>
    /// Specifies the color used to background for certain Windows control buttons.
    /// This can be set to fine-tune the look of scroll bar buttons, for instance.
    /// </summary>
    [XmlIgnore]
    public Color ControlBackgroundColor 
    {
      get { return controlBackgroundColor; }
      set { controlBackgroundColor = value; OnColorChanged(); }
    }

    /// <summary>
    /// Specifies the color used for the toolbar background when a toolbar is shown.
    /// </summary>
    [XmlIgnore]
    public Color ToolBarBackgroundColor
    {
      get { return toolBarBackgroundColor; }
      set { toolBarBackgroundColor = value; OnColorChanged(); }
    }

    /// <summary>
    /// Specifies the color used for the toolbar foreground.
    /// </summary>
    [XmlIgnore]
    public Color ToolBarForegroundColor {
      get { return toolBarForegroundColor; }
      set { toolBarForegroundColor = value; OnColorChanged(); }
    }

    /// <summary>
    /// Converts the current background field to HSV, lowers the value by 0.05 and keeps hue and
    /// saturation, which makes the grid a slightly darker shade of the canvas.
    /// </summary>
    void UpdateGridColorFromBackgroundColor() {
      float h, s, l;
      Dorvara.Utilities.Color.ConvertRgbToHsv(backgroundColor, out h, out s, out l);
      gridColor = Dorvara.Utilities.Color.ConvertHsvToRgb(h, s, l-0.05f);
    }

    /// <summary>
    /// Specifies the color used for grid points on the schematic canvas.
    /// </summary>
    [XmlIgnore]
    public Color GridColor {
      get {
        return gridColor;
      }

      set {
        // A grid colour assigned here lasts only until the next BackgroundColor assignment or
        // UseSystemColors call, because both derive the grid colour again.
        gridColor = value; OnColorChanged();
      }
    }

    /// <summary>
    /// An event that is raised when any of the color properties of the skin object change.
    /// </summary>
    public event Action ColorChanged;

    /// <summary>
    /// Called after every colour setter and once by UseSystemColors; with no subscribers, the null
    /// check turns it into a no-op.
    /// </summary>
    private void OnColorChanged()
    {
      if (ColorChanged != null)
        ColorChanged();
    }

    /// <summary>
    /// Read-only: the IconColorMatrix setter produces this value by combining the tinted greyscale
    /// base with the icon matrix.
    /// </summary>
    [XmlIgnore]
    [System.ComponentModel.Browsable(false)]
    public ColorMatrix IconGrayScaleColorMatrix { get { return iconGrayScaleColorMatrix; } }

    [XmlIgnore]
    [System.ComponentModel.Browsable(false)]
    public ColorMatrix IconColorMatrix { 
      get { return iconColorMatrix; } 
      // The greyscale matrix is rebuilt from its base each time, so repeated assignments do not
      // stack. Assigning null leaves IconColorMatrix null and the greyscale matrix equal to the
      // plain tinted greyscale. Neither case raises ColorChanged.
      set {
        iconColorMatrix = value;
        iconGrayScaleColorMatrix = Utilities.TintedGrayscaleColorMatrix;
        // Ours is pre-multiplied by tinted grayscale
        // http://stackoverflow.com/questions/866713/how-do-i-change-the-hue-of-an-image-using-color-matrix-in-c-sharp
        if (iconColorMatrix != null)
          iconGrayScaleColorMatrix = Utilities.Multiply(iconGrayScaleColorMatrix, iconColorMatrix);
      } 
    }

    /// <summary>
    /// Specifies the skins for the various parts involved in the representation of a schematic
    /// skin.
    /// </summary>
    [TypeConverter(typeof(ExpandableObjectConverter))]
    public class SchematicSkin {
      /// <summary>
      /// The constructor and the DefaultValue attributes below share these defaults. Keeping each
      /// pair equal lets XmlSerializer leave out attributes that still hold their default, and the
      /// property grid then shows them as unchanged.
      /// </summary>
      public const int DefaultWireThickness = 1;
      public const float DefaultScale = 1;
      public const bool DefaultDrawDraggedWireTip = true;
      public const int DefaultInputTipSize = 10;
      public const bool DefaultShowGrid = true;
      public const float DefaultGridSpacing = 40;

      public SchematicSkin() {
        Node = new SchematicNodeSkin();
        WireColors = new WireColorsContainer();
        DrawDraggedWireTip = DefaultDrawDraggedWireTip;
        Scale = DefaultScale;
        InputTipSize = DefaultInputTipSize;
        WireThickness = DefaultWireThickness;
        // Both colours start as Olive; the chained assignment goes through the Color wrappers, so
        // each backing string receives the HTML form.
        SelectedNodeBackgroundSystemColor = SelectionLassoSystemColor = Color.Olive;
        ShowGrid = DefaultShowGrid;
        GridSpacing = DefaultGridSpacing;
      }

      [LocalizedCategoryAttribute("Colors")]
      [LocalizedDisplayNameAttribute("WireColors")]
      public WireColorsContainer WireColors { get; set; }

      /// <summary>
      /// The backing string is written as an XML attribute, and the Color wrapper below converts it
      /// through ColorTranslator on every get and set, so the string is the only stored state.
      /// ColorTranslator.ToHtml does not carry alpha, so a translucent colour reads back as opaque.
      /// ScrollBarSkin, TreeSkin and the colour containers use the same string-and-wrapper pairs.
      /// </summary>
      [XmlAttribute]
      [Browsable(false)]
      public string SelectedNodeBackgroundColor { get; set; }

      [XmlIgnore]
      [LocalizedCategoryAttribute("Colors")]
      [LocalizedDisplayName("SelectedNodeBackgroundColor")]
      [LocalizedDescription("SelectedNodeBackgroundColorDescription")]
      public Color SelectedNodeBackgroundSystemColor { 
        get {
          return ColorTranslator.FromHtml(SelectedNodeBackgroundColor);
        }
        set {
          SelectedNodeBackgroundColor = ColorTranslator.ToHtml(value);
        }
      }

      [XmlAttribute]
      [Browsable(false)]
      public string SelectionLassoColor { get; set; }

      [XmlIgnore]
      [LocalizedCategoryAttribute("Colors")]
      [LocalizedDisplayName("SelectionLassoColor")]
      [LocalizedDescription("SelectionLassoColorDescription")]
      public Color SelectionLassoSystemColor { 
        get {
          return ColorTranslator.FromHtml(SelectionLassoColor);
        }
        set {
          SelectionLassoColor = ColorTranslator.ToHtml(value);
        }
      }

      [DefaultValueAttribute(DefaultWireThickness)]
      [XmlAttribute]
      [LocalizedCategoryAttribute("Display")]
      [LocalizedDisplayName("WireThickness")]
      [LocalizedDescription("WireThicknessDescription")]
      public int WireThickness { get; set; }

      /// <summary>
      /// UpdateBoilerPlateSchematicViewNodeLayout uses this both as the zoom of the boiler plate
      /// view and as the multiplier for its pixel size.
      /// </summary>
      [DefaultValueAttribute(DefaultScale)]
      [XmlAttribute]
      [EditorBrowsableAttribute(EditorBrowsableState.Advanced)]
      public float Scale { get; set; }

      [DefaultValueAttribute(DefaultDrawDraggedWireTip)]
      [XmlAttribute]
      [LocalizedCategoryAttribute("Display")]
      [LocalizedDisplayName("DrawDraggedWireTip")]
      [LocalizedDescription("DrawDraggedWireTipDescription")]
      public bool DrawDraggedWireTip { get; set; }

      [DefaultValueAttribute(DefaultInputTipSize)]
      [XmlAttribute]
      [LocalizedCategoryAttribute("Display")]
      [LocalizedDisplayName("InputTipSize")]
      [LocalizedDescription("InputTipSizeDescription")]
      public int InputTipSize { get; set; }

      [DefaultValueAttribute(DefaultShowGrid)]
      [XmlAttribute]
      [LocalizedCategoryAttribute("Display")]
      [LocalizedDisplayName("ShowGrid")]
      [LocalizedDescription("ShowGridDescription")]
      public bool ShowGrid { get; set; }

      [DefaultValueAttribute(DefaultGridSpacing)]
      [XmlAttribute]
      [LocalizedCategoryAttribute("Display")]
      [LocalizedDisplayName("GridSpacing")]
      [LocalizedDescription("GridSpacingDescription")]
      public float GridSpacing { get; set; }

            
      [EditorBrowsableAttribute(EditorBrowsableState.Advanced)]
      public SchematicNodeSkin Node { get; set; }


      /// <summary>
      /// Named integers at skin level; ReplaceExpressionParameters substitutes each one wherever
      /// the text p["Name"] appears in an expression.
      /// </summary>
      [EditorBrowsableAttribute(EditorBrowsableState.Advanced)]
      public Parameter[] Parameters { get; set; }

      /// <summary>
      /// Resolves skin-level parameters in one NodeSkin. Each expression that is set is copied,
      /// with parameters substituted, into its Actual* counterpart; a null source expression leaves
      /// its Actual* value as it was. The source strings are never modified, so running this again
      /// produces the same Actual* values.
      /// </summary>
      private static void ReplaceExpressionParameters(NodeSkin nodeSkin, Dictionary<string, int> parameters) {
        // Areas is null when the XML lists none; then only the size limits below are resolved.
        if (nodeSkin.Areas != null) {
          foreach (var area in nodeSkin.Areas) {
            if (area.Left != null)
              area.ActualLeft = Area.ReplaceParameters(area.Left, parameters);
            
            if (area.Top != null)
              area.ActualTop = Area.ReplaceParameters(area.Top, parameters);
            
            if (area.Width != null)
              area.ActualWidth = Area.ReplaceParameters(area.Width, parameters);
            
            if (area.Height != null)
              area.ActualHeight = Area.ReplaceParameters(area.Height, parameters);
            
            // ImagePadding is optional for each area; when present, its four sides are resolved
            // the same way as the area's bounds.
            if (area.ImagePadding != null) {
              if (area.ImagePadding.Left != null)
                area.ImagePadding.ActualLeft = Area.ReplaceParameters(area.ImagePadding.Left, parameters);
              
              if (area.ImagePadding.Top != null)
                area.ImagePadding.ActualTop = Area.ReplaceParameters(area.ImagePadding.Top, parameters);
              
              if (area.ImagePadding.Right != null)
                area.ImagePadding.ActualRight = Area.ReplaceParameters(area.ImagePadding.Right, parameters);
              
              if (area.ImagePadding.Bottom != null)
                area.ImagePadding.ActualBottom = Area.ReplaceParameters(area.ImagePadding.Bottom, parameters);
            }
          }
        }
          
        if (nodeSkin.MinimumWidth != null)
          nodeSkin.ActualMinimumWidth = Area.ReplaceParameters(nodeSkin.MinimumWidth, parameters);
        
        if (nodeSkin.MaximumWidth != null)
          nodeSkin.ActualMaximumWidth = Area.ReplaceParameters(nodeSkin.MaximumWidth, parameters);
        
        if (nodeSkin.MinimumHeight != null)
          nodeSkin.ActualMinimumHeight = Area.ReplaceParameters(nodeSkin.MinimumHeight, parameters);
        
        if (nodeSkin.MaximumHeight != null)
          nodeSkin.ActualMaximumHeight = Area.ReplaceParameters(nodeSkin.MaximumHeight, parameters);
      }

      /// <summary>
      /// Builds the lookup keyed by the literal text p["Name"]. For example, a Parameter with Name
      /// border and Value 4 becomes the key p["border"] mapped to 4, so an area Left of p["border"]
      /// + 2 becomes 4 + 2. Dictionary.Add throws ArgumentException when two parameters share a
      /// name.
      /// </summary>
      public void ReplaceExpressionParameters() {
        var paramsDic = new Dictionary<string, int>();
        // Parameters must not be null here, because the loop dereferences it.
        foreach (var parameter in Parameters)
          paramsDic.Add("p[\"" + parameter.Name + "\"]", parameter.Value);

        // Covers the schematic node skin and its five nested node skins; any other NodeSkin keeps
        // null Actual* values.
        ReplaceExpressionParameters(Node, paramsDic);
        ReplaceExpressionParameters(Node.Value, paramsDic);
        ReplaceExpressionParameters(Node.InternalPortValue, paramsDic);
        ReplaceExpressionParameters(Node.InternalInputs, paramsDic);
        ReplaceExpressionParameters(Node.InternalOutputs, paramsDic);
        ReplaceExpressionParameters(Node.Rollup, paramsDic);
      }


      /// <summary>
      /// Specifies the skins for each of a wire's colors.
      /// </summary>
      [TypeConverter(typeof(ExpandableObjectConverter))]
      public class WireColorsContainer {
        /// <summary>
        /// Defaults used when the XML leaves out a wire colour: deserialization runs this
        /// constructor before it applies the attributes that are present.
        /// </summary>
        public WireColorsContainer() {
          NormalColor = Color.Black;
          ReadOnlyColor = Color.DarkGray;
          DraggedColor = Color.Yellow;
        }

        [XmlAttribute]
        [Browsable(false)]
        public string Normal { get; set; }

        [XmlAttribute]
        [Browsable(false)]
        public string ReadOnly { get; set; }

        [XmlAttribute]
        [Browsable(false)]
        public string Dragged { get; set; }

        [XmlIgnore]
        [LocalizedDisplayName("NormalWireColor")]
        [LocalizedDescription("NormalWireColorDescription")]
        public Color NormalColor {
          get {
            return ColorTranslator.FromHtml(Normal);
          }
          set {
            Normal = ColorTranslator.ToHtml(value);
          }
        }

        [XmlIgnore]
        [LocalizedDisplayName("ReadOnlyWireColor")]
        [LocalizedDescription("ReadOnlyWireColorDescription")]
        public Color ReadOnlyColor {
          get {
            return ColorTranslator.FromHtml(ReadOnly);
          }
          set {
            ReadOnly = ColorTranslator.ToHtml(value);
          }
        }

        [XmlIgnore]
        [LocalizedDisplayName("DraggedWireColor")]
        [LocalizedDescription("DraggedWireColorDescription")]
        public Color DraggedColor {
          get {
            return ColorTranslator.FromHtml(Dragged);
          }
          set {
            Dragged = ColorTranslator.ToHtml(value);
          }
        }

        /// <summary>
        /// The property grid shows this as the collapsed summary through the
        /// ExpandableObjectConverter's string conversion.
        /// </summary>
        public override string ToString() {
          return "Normal: " + Normal + ", ReadOnly: " + ReadOnly + ", Dragged:" + Dragged;
        }
      }

      /// <summary>
      /// Node skin for top-level schematic nodes; it also holds the skins for value, internal-port
      /// value, rollup and internal input/output nodes, which GetChildNodeSkin hands out.
      /// </summary>
      [TypeConverter(typeof(ExpandableObjectConverter))]
      public class SchematicNodeSkin : Skin.NodeSkin {
         
        /// <summary>
        /// Creates all five nested skins so that ReplaceExpressionParameters and GetChildNodeSkin
        /// can use them without null checks. Each one also gets its own BoilerPlateBitmaps drawer
        /// from the NodeSkin constructor.
        /// </summary>
        public SchematicNodeSkin() {
          Value = new ValueNodeSkin();
          InternalPortValue = new ValueNodeSkin();
          Rollup = new RollupNodeSkin();
          InternalInputs = new InternalInputsSkin();
          InternalOutputs = new InternalOutputsSkin();
        }

        

       
        public ValueNodeSkin Value { get; set; }
        public ValueNodeSkin InternalPortValue { get; set; }
        public RollupNodeSkin Rollup { get; set; }
        public InternalInputsSkin InternalInputs { get; set; }
        public InternalOutputsSkin InternalOutputs { get; set; }

        public override string ToString() {
          return "Node Skin";
        }

        /// <summary>
        /// Four integer edge values stored as XML attributes; they stay zero unless set.
        /// </summary>
        [TypeConverter(typeof(ExpandableObjectConverter))]
        public class FixedBounds
        {
          public FixedBounds() {
            Left = Right = Top = Bottom = 0;
          }

          [XmlAttribute]
          public int Left { get; set; }

          [XmlAttribute]
          public int Right { get; set; }

          [XmlAttribute]
          public int Top { get; set; }

          [XmlAttribute]
          public int Bottom { get; set; }
        }
      }


      /// <summary>
      /// These subclasses add no members. Each gives one NodeSkin role its own type, and all
      /// behaviour stays in NodeSkin.
      /// </summary>
      [TypeConverter(typeof(ExpandableObjectConverter))]
      public class ValueNodeSkin : NodeSkin { }

      [TypeConverter(typeof(ExpandableObjectConverter))]
      public class RollupNodeSkin : NodeSkin { }

      [TypeConverter(typeof(ExpandableObjectConverter))]
      public class InternalInputsSkin : NodeSkin { }

      [TypeConverter(typeof(ExpandableObjectConverter))]
      public class InternalOutputsSkin : NodeSkin { }


    }
      
    
    /// <summary> Specifies how the category content display area is subdivided when a node category is expanded.
    /// 
    /// If ShowScrollbar is true for the category, then (from top to bottom) it consists of the following:
    /// - a scrollbar control that has its top and bottom defined by ScrollbarAreaTop and ScrollbarAreaBottom
    /// - a thin empty area the size of FooterSize
    /// - the category footer control the size of HeaderSize
    /// - the area where nodes are displayed
    /// 
    /// The exact dimensions of each area are implied by the schematic properties of the views.
    /// </summary>
    [TypeConverter(typeof(ExpandableObjectConverter))]
    public class CategoryListSkin
    {
      /// <summary>
      /// Pixel sizes for the category list layout. The constructor applies the same values as the
      /// DefaultValue attributes, so XmlSerializer leaves out unchanged values.
      /// </summary>
      const int DefaultFooterSize = 3;
      const int DefaultHeaderSize = 18;
      const int DefaultDropRectangleHeight = 7;
      const int DefaultSidebarWidth = 3;
      
      public CategoryListSkin() {
        FooterSize = DefaultFooterSize;
        HeaderSize = DefaultHeaderSize;
        DropRectangleHeight = DefaultDropRectangleHeight;
        SidebarWidth = DefaultSidebarWidth;
      }

      [DefaultValue(DefaultFooterSize)]
      [LocalizedCategoryAttribute("Layout")]
      [LocalizedDisplayName("FooterSize")]
      [LocalizedDescription("FooterSizeDescription")]
      public int FooterSize { get; set; }

      [DefaultValue(DefaultHeaderSize)]
      [LocalizedCategoryAttribute("Layout")]
      [LocalizedDisplayName("HeaderSize")]
      [LocalizedDescription("HeaderSizeDescription")]
      public int HeaderSize { get; set; }

      [DefaultValue(DefaultDropRectangleHeight)]
      [LocalizedCategoryAttribute("Layout")]
      [LocalizedDisplayName("DropRectangleHeight")]
      [LocalizedDescription("DropRectangleHeightDescription")]
      public int DropRectangleHeight
      { get; set; }

      [DefaultValue(DefaultSidebarWidth)]
      [LocalizedCategoryAttribute("Layout")]
      [LocalizedDisplayName("SidebarWidth")]
      [LocalizedDescription("SideBarWidthDescription")]
      public int SidebarWidth
      { get; set; }
    }
    
    /// <summary>
    /// Every colour here is an HTML string attribute paired with a Color wrapper. Inside a Skin,
    /// the constructor's UseSystemColors call overwrites all of these colours through
    /// SetScrollBarColorsFromBackground, so the values below stay in effect only for a standalone
    /// ScrollBarSkin.
    /// </summary>
    [TypeConverter(typeof(ExpandableObjectConverter))]
    public class ScrollBarSkin
    {
      const int DefaultWidth = 10;

      public ScrollBarSkin()
      {
        Width = DefaultWidth;

        BackgroundSystemColor = SystemColors.ScrollBar;        
        ScrollingBackgroundSystemColor = Color.DarkGray;
        BorderSystemColor = SystemColors.ActiveBorder; 
        // The object initializers assign the wrapper properties, which immediately store HTML
        // strings.
        ThumbOverState = new ThumbSkin {
          BackgroundSystemColor = Color.FromArgb(232, 233, 233),
          BorderSystemColor = Color.FromArgb( 96, 111, 148)
        };      
        ThumbHotState = new ThumbSkin {
          BackgroundSystemColor = Color.FromArgb(187, 204, 228),
          BorderSystemColor = Color.FromArgb(60, 110, 176)
        };      
        ThumbPressedState = new ThumbSkin {
          BackgroundSystemColor = Color.FromArgb(154, 184, 225),
          BorderSystemColor = Color.FromArgb(23, 73, 138)
        };
        
        ArrowHot = new ArrowSkin {
          ArrowSystemColor = Color.FromArgb(233, 237, 242),
          BorderSystemColor = Color.FromArgb(96, 111, 148)
        };
        ArrowOver = new ArrowSkin {
          ArrowSystemColor = Color.FromArgb(187, 204, 228),
          BorderSystemColor = Color.FromArgb(60, 110, 176)
        };
        ArrowPressed = new ArrowSkin {
          ArrowSystemColor = Color.FromArgb(154, 184, 225),
          BorderSystemColor = Color.FromArgb(23, 73, 138)
        };
      }

      
      [XmlAttribute]
      [DefaultValue(DefaultWidth)]
      [LocalizedCategoryAttribute("Layout")]
      [LocalizedDisplayName("ScrollBarThickness")]
      [LocalizedDescription("ScrollBarThicknessDescription")]
      public int Width { get; set; }

      [XmlAttribute]
      [Browsable(false)]
      public string BackgroundColor { get; set; }

      [XmlIgnore]
      public Color BackgroundSystemColor {
        get {
          return ColorTranslator.FromHtml(BackgroundColor);
        }
        set {
          BackgroundColor = ColorTranslator.ToHtml(value);
        }
      }
      
      [XmlAttribute]
      [Browsable(false)]
      public string ScrollingBackgroundColor { get; set; }

      [XmlIgnore]
      public Color ScrollingBackgroundSystemColor {
        get {
          return ColorTranslator.FromHtml(ScrollingBackgroundColor);
        }
        set {
          ScrollingBackgroundColor = ColorTranslator.ToHtml(value);
        }
      }
      

      /// <summary>
      /// The constructor creates the thumb and arrow sub-skins, and
      /// SetScrollBarColorsFromBackground writes into them without null checks.
      /// </summary>
      public ThumbSkin ThumbOverState { get; set; }
      public ThumbSkin ThumbHotState { get; set; }
      public ThumbSkin ThumbPressedState { get; set; }
      
      [XmlAttribute]
      [Browsable(false)]
      public string BorderColor { get; set; }

      [XmlIgnore]
      public Color BorderSystemColor {
        get {
          return ColorTranslator.FromHtml(BorderColor);
        }
        set {
          BorderColor = ColorTranslator.ToHtml(value);
        }
      }
      
      public ArrowSkin ArrowHot { get; set; }
      public ArrowSkin ArrowOver { get; set; }
      public ArrowSkin ArrowPressed { get; set; }

      [TypeConverter(typeof(ExpandableObjectConverter))]
      public class ThumbSkin
      {
        [XmlAttribute]
        [Browsable(false)]
        public string BackgroundColor { get; set; }

        [XmlIgnore]
        public Color BackgroundSystemColor {
          get {
            return ColorTranslator.FromHtml(BackgroundColor);
          }
          set {
            BackgroundColor = ColorTranslator.ToHtml(value);
          }
        }
        
      
        [XmlAttribute]
        [Browsable(false)]
        public string BorderColor { get; set; }
        
        [XmlIgnore]
        public Color BorderSystemColor {
          get {
            return ColorTranslator.FromHtml(BorderColor);
          }
          set {
            BorderColor = ColorTranslator.ToHtml(value);
          }
        }
      }
      
      [TypeConverter(typeof(ExpandableObjectConverter))]
      public class ArrowSkin
      {
        [XmlAttribute]
        [Browsable(false)]
        public string ArrowColor { get; set; }
        
        [XmlIgnore]
        public Color ArrowSystemColor {
          get {
            return ColorTranslator.FromHtml(ArrowColor);
          }
          set {
            ArrowColor = ColorTranslator.ToHtml(value);
          }
        }
        
        [XmlAttribute]
        [Browsable(false)]
        public string BorderColor { get; set; }
        
        [XmlIgnore]
        public Color BorderSystemColor {
          get {
            return ColorTranslator.FromHtml(BorderColor);
          }
          set {
            BorderColor = ColorTranslator.ToHtml(value);
          }
        }
      }
    }
    
            
    /// <summary>
    /// This class holds the information defining the look and when opening, editing or saving nodes in the tree
    /// </summary>
    [TypeConverter(typeof (ExpandableObjectConverter))]
    public class TreeSkin
    {
      /// <summary>
      /// The constructor assigns these same values, so DefaultValue comparisons treat a new
      /// TreeSkin as unchanged.
      /// </summary>
      private const bool            DefaultUseAlternatingRowColor = true;
      private const ControlsPositions DefaultControlsPosition = ControlsPositions.LeftOfText;
      private const int               DefaultRootNodeVerticalPadding = 2;
      private const int               DefaultRootNodeHorizontalPadding = 2;
      
      public TreeSkin()
      {
        SelectedNodeBackgroundSystemColor = Color.LightSlateGray;
        SelectedNodeForegroundSystemColor = Color.LightGray;
        SelectedDescendantBackgroundSystemColor = Color.DarkGray;
        SelectedDescendantForegroundSystemColor = Color.Black;
        DropTargetBackgroundSystemColor = Color.YellowGreen;
        DropTargetForegroundSystemColor = Color.White;
        ControlsPosition = ControlsPositions.LeftOfText;
        // AlternateRowColor has no DefaultValue attribute, so it is written whenever a TreeSkin is
        // serialized.
        AlternateRowSystemColor = Color.FromArgb(200, 200, 200);
        UseAlternatingRowColor = true;
        ControlsPosition = ControlsPositions.LeftOfText;
        RootNodeVerticalPadding = DefaultRootNodeVerticalPadding;
        RootNodeHorizontalPadding = DefaultRootNodeHorizontalPadding;
      }
      
      /// <summary>
      /// Two choices for where the row controls sit relative to the text; LeftOfText is the
      /// default.
      /// </summary>
      public enum ControlsPositions
      {
        LeftOfText,
        RightOfText
      }

      [XmlAttribute]
      [Browsable(false)]
      public string SelectedNodeBackgroundColor { get; set; }

      [XmlIgnore]
      [LocalizedCategoryAttribute("Colors")]
      [LocalizedDisplayName("SelectedNodeBackgroundColor")]
      [LocalizedDescription("SelectedNodeBackgroundColorDescription")]
      public Color SelectedNodeBackgroundSystemColor {
        get {
          return ColorTranslator.FromHtml(SelectedNodeBackgroundColor);
        }
        set {
          SelectedNodeBackgroundColor = ColorTranslator.ToHtml(value);
        }
      }


      [XmlAttribute]
      [Browsable(false)]
      public string SelectedNodeForegroundColor { get; set; }

      [XmlIgnore]
      [LocalizedCategoryAttribute("Colors")]
      [LocalizedDisplayName("SelectedNodeForegroundColor")]
      [LocalizedDescription("SelectedNodeForegroundColorDescription")]
      public Color SelectedNodeForegroundSystemColor {
        get {
          return ColorTranslator.FromHtml(SelectedNodeForegroundColor);
        }
        set {
          SelectedNodeForegroundColor = ColorTranslator.ToHtml(value);
        }
      }
      
      
      
      [XmlAttribute]
      [Browsable(false)]
      public string SelectedDescendantBackgroundColor { get; set; }

      [XmlIgnore]
      [LocalizedCategoryAttribute("Colors")]
      [LocalizedDisplayName("SelectedDescendantBackgroundColor")]
      [LocalizedDescription("SelectedDescendantBackgroundColorDescription")]
      public Color SelectedDescendantBackgroundSystemColor {
        get {
          return ColorTranslator.FromHtml(SelectedDescendantBackgroundColor);
        }
        set {
          SelectedDescendantBackgroundColor = ColorTranslator.ToHtml(value);
        }
      }


      [XmlAttribute]
      [Browsable(false)]
      public string SelectedDescendantForegroundColor { get; set; }

      [XmlIgnore]
      [LocalizedCategoryAttribute("Colors")]
      [LocalizedDisplayName("SelectedDescendantForegroundColor")]
      [LocalizedDescription("SelectedDescendantForegroundColorDescription")]
      public Color SelectedDescendantForegroundSystemColor {
        get {
          return ColorTranslator.FromHtml(SelectedDescendantForegroundColor);
        }
        set {
          SelectedDescendantForegroundColor = ColorTranslator.ToHtml(value);
        }
      }
      
      [XmlAttribute]
      [Browsable(false)]
      public string DropTargetBackgroundColor { get; set; }

      [XmlIgnore]
      [LocalizedCategoryAttribute("Colors")]
      [LocalizedDisplayName("DropTargetBackgroundColor")]
      [LocalizedDescription("DropTargetBackgroundColorDescription")]
      public Color DropTargetBackgroundSystemColor {
        get {
          return ColorTranslator.FromHtml(DropTargetBackgroundColor);
        }
        set {
          DropTargetBackgroundColor = ColorTranslator.ToHtml(value);
        }
      }


      [XmlAttribute]
      [Browsable(false)]
      public string DropTargetForegroundColor { get; set; }

      [XmlIgnore]
      [LocalizedCategoryAttribute("Colors")]
      [LocalizedDisplayName("DropTargetForegroundColor")]
      [LocalizedDescription("DropTargetForegroundColorDescription")]
      public Color DropTargetForegroundSystemColor {
        get {
          return ColorTranslator.FromHtml(DropTargetForegroundColor);
        }
        set {
          DropTargetForegroundColor = ColorTranslator.ToHtml(value);
        }
      }

      
      /// <summary>
      /// Switches use of the alternate row colour on or off; the colour itself is stored either
      /// way.
      /// </summary>
      [DefaultValue(DefaultUseAlternatingRowColor)]
      [LocalizedCategoryAttribute("Colors")]
      [LocalizedDisplayName("UseAlternateRowColor")]
      [LocalizedDescription("UseAlternateRowColorDescription")]
      public bool UseAlternatingRowColor { get; set; }
      

      [XmlAttribute]
      [Browsable(false)]
      public string AlternateRowColor { get; set; }

      [XmlIgnore]
      [LocalizedCategoryAttribute("Colors")]
      [LocalizedDisplayName("AlternateRowColor")]
      [LocalizedDescription("AlternateRowColorDescription")]
      public Color AlternateRowSystemColor {
        get {
          return ColorTranslator.FromHtml(AlternateRowColor);
        }
        set {
          AlternateRowColor = ColorTranslator.ToHtml(value);
        }
      }

      [DefaultValue(DefaultControlsPosition)]
      [LocalizedCategoryAttribute("Layout")]
      [LocalizedDisplayName("ControlsPosition")]
      [LocalizedDescription("ControlsPositionDescription")]
      public ControlsPositions ControlsPosition
      { get; set; }
    

      [DefaultValue(DefaultRootNodeVerticalPadding)]
      [LocalizedCategoryAttribute("Layout")]
      [LocalizedDisplayName("RootNodeVerticalPadding")]
      [LocalizedDescription("RootNodeVerticalPaddingDescription")]
      public int RootNodeVerticalPadding
      { get; set; }

      
      [DefaultValue(DefaultRootNodeHorizontalPadding)]
      [LocalizedCategoryAttribute("Layout")]
      [LocalizedDisplayName("RootNodeHorizontalPadding")]
      [LocalizedDescription("RootNodeHorizontalPaddingDescription")]
      public int RootNodeHorizontalPadding
      { get; set; }
    }


    /// <summary>
    /// Describes one kind of node: named areas with position and size expressions, fonts, text
    /// colours and size limits. The public strings hold the expressions as written in the XML. The
    /// internal Actual* copies hold them after skin-level substitution, and the Get* methods
    /// substitute per-node parameters into those copies before evaluating them.
    /// </summary>
    [TypeConverter(typeof(ExpandableObjectConverter))]
    public class NodeSkin {
      public NodeSkin() {
        // Every NodeSkin starts with its own BoilerPlateBitmaps drawer. Minimalistic and
        // InitializeAfterLoading replace it with a single drawer shared by all six schematic node
        // skins.
        AreaDrawer = new BoilerPlateBitmaps();
        TextColors = new TextColorsContainer();
      }

      [XmlIgnore]
      [Browsable(false)]
      public IAreaDrawer AreaDrawer { get; set; }
      public Area[] Areas { get; set; }
      /// <summary>
      /// Optional; when it is null, DefaultAreaDrawer uses the owner view's font instead.
      /// </summary>
      public FontInformation Font { get; set; }
      public FontInformation TypeTextFont { get; set; }
      /// <summary>
      /// Created by the constructor so drawers can read text colours without a null check.
      /// </summary>
      public TextColorsContainer TextColors { get; set; }
      /// <summary>
      /// Size limit expressions as written in the XML; they may refer to skin parameters through
      /// p["name"].
      /// </summary>
      public string MinimumWidth { get; set; }
      public string MaximumWidth { get; set; }
      public string MinimumHeight { get; set; }
      public string MaximumHeight { get; set; }

      internal string ActualMinimumWidth { get; set; }
      internal string ActualMaximumWidth { get; set; }
      internal string ActualMinimumHeight { get; set; }
      internal string ActualMaximumHeight { get; set; }

      /// <summary>
      /// Evaluates with Evaluator.EvalToInteger and catches nothing, so an invalid expression
      /// reaches the caller as an exception, unlike Area's Get*Value methods. ActualMinimumWidth is
      /// set only by ReplaceExpressionParameters, and only when MinimumWidth is set; the other
      /// three getters follow the same rules.
      /// </summary>
      public int GetMinimumWidth(Dictionary<string, int> parameterValues) {
        return Dorvara.Utilities.Evaluator.EvalToInteger(Area.ReplaceParameters(ActualMinimumWidth, parameterValues));
      }

      public int GetMaximumWidth(Dictionary<string, int> parameterValues) {
        return Dorvara.Utilities.Evaluator.EvalToInteger(Area.ReplaceParameters(ActualMaximumWidth, parameterValues));
      }

      public int GetMinimumHeight(Dictionary<string, int> parameterValues) {
        return Dorvara.Utilities.Evaluator.EvalToInteger(Area.ReplaceParameters(ActualMinimumHeight, parameterValues));
      }

      public int GetMaximumHeight(Dictionary<string, int> parameterValues) {
        return Dorvara.Utilities.Evaluator.EvalToInteger(Area.ReplaceParameters(ActualMaximumHeight, parameterValues));
      }

      /// <summary>
      /// Draws one area of a node; each NodeSkin chooses its drawer through its AreaDrawer
      /// property.
      /// </summary>
      public interface IAreaDrawer {
        void DrawArea(GraphicsContext context, NodeView.Node node, NodeView.Node.Area area, NodeSkin skin);
      }

      public abstract class DefaultAreaDrawer : IAreaDrawer {
        /// <summary>
        /// Handles only areas named Text and TypeText; any other name draws nothing here and is
        /// left to subclasses that override this method. The text colour depends on whether the
        /// node is in its owner's selection.
        /// </summary>
        public virtual void DrawArea(GraphicsContext context, NodeView.Node node, NodeView.Node.Area area, NodeSkin skin)
        {
          Color forecolor;
          switch (area.Name) {
            case "Text":
                forecolor = node.Owner.Selection.Contains(node) ? skin.TextColors.SelectedColor : skin.TextColors.NormalColor;
                using (var brush = new SolidBrush(forecolor)) {
                  // The skin's font takes precedence; without one, the owning view's font is used.
                  var font = skin.Font != null ? skin.Font.Font : node.Owner.Font;
                  // A node without a name draws nothing, but the brush is still created and
                  // disposed.
                  if (node.Name != null)
                    context.Graphics.DrawString(node.Name, font, brush, area.Bounds, NodeView.GlobalStringFormat);
                }
                break;
            case "TypeText":
                forecolor = node.Owner.Selection.Contains(node) ? skin.TextColors.SelectedColor : skin.TextColors.NormalColor;
                using (var brush = new SolidBrush(forecolor)) {
                  var font = skin.Font != null ? skin.Font.Font : node.Owner.Font;
                  if (node.TypeName != null) {
                    // TypeText falls back in two steps: first TypeTextFont, then the font chosen
                    // above (the skin Font or the owner's Font).
                    var typeTextFont = skin.TypeTextFont != null ? skin.TypeTextFont.Font : font;
                    context.Graphics.DrawString(node.TypeName, typeTextFont, brush, area.Bounds, NodeView.GlobalStringFormat);
                  }
                }
                break;

          }              
        }
      }

      [TypeConverter(typeof(ExpandableObjectConverter))]
      public class TextColorsContainer {
        /// <summary>
        /// Both colours default to black, so text still has a colour when the XML leaves them out.
        /// </summary>
        public TextColorsContainer() {
          Normal = "#000000";
          Selected = "#000000";
        }

        [XmlAttribute]
        [Browsable(false)]
        public string Normal { get; set; }

        [XmlAttribute]
        [Browsable(false)]
        public string Selected { get; set; }

        [XmlIgnore]
        public Color NormalColor {
          get {
            return ColorTranslator.FromHtml(Normal);
          }
          set {
            Normal = ColorTranslator.ToHtml(value);
          }
        }

        [XmlIgnore]
        public Color SelectedColor {
          get {
            return ColorTranslator.FromHtml(Selected);
          }
          set {
            Selected = ColorTranslator.ToHtml(value);
          }
        }

        public override string ToString() {
          return "Normal: " + Normal + ", Selected: " + Selected;
        }
      }


    }



    /// <summary>
    /// The category text comes from the Strings resources under the key given to the constructor;
    /// the value passed in by the base class is ignored. ResourceManager.GetString returns null for
    /// a missing key.
    /// </summary>
    [AttributeUsage(AttributeTargets.All, AllowMultiple = false, Inherited = true)]
    public class LocalizedCategoryAttribute : CategoryAttribute {
      string name;

      public LocalizedCategoryAttribute(string name) {
        this.name = name;
      }

      protected override string GetLocalizedString(string value) {
        return Resources.Strings.ResourceManager.GetString(name, Resources.Strings.Culture);
      }
    }


    [AttributeUsage(AttributeTargets.All, AllowMultiple = false, Inherited = true)]
    public class LocalizedDisplayNameAttribute : DisplayNameAttribute {
      string name;

      public LocalizedDisplayNameAttribute(string name) {
        this.name = name;
      }

      /// <summary>
      /// The name is looked up on every read, so it follows Resources.Strings.Culture at the moment
      /// the property grid asks for it.
      /// </summary>
      public override string DisplayName {
        get { return Resources.Strings.ResourceManager.GetString(name, Resources.Strings.Culture); }
      }
    }

    [AttributeUsage(AttributeTargets.All, AllowMultiple = false, Inherited = true)]
    public class LocalizedDescriptionAttribute : DescriptionAttribute {
      string name;

      public LocalizedDescriptionAttribute(string name) {
        this.name = name;
      }

      public override string Description {
        get { return Resources.Strings.ResourceManager.GetString(name, Resources.Strings.Culture); }
      }
    }
    
    /// <summary>
    /// The four side expressions are resolved like Area bounds:
    /// SchematicSkin.ReplaceExpressionParameters fills the Actual* values, and the Get*Value
    /// methods add per-node parameters and evaluate with EvalToInteger, without the error dialog
    /// that Area shows.
    /// </summary>
    [TypeConverter(typeof(ExpandableObjectConverter))]
    public class ImagePadding {
      public string Left { get; set; }
      public string Top { get; set; }
      public string Right { get; set; }
      public string Bottom { get; set; }

      internal string ActualLeft { get; set; }
      internal string ActualTop { get; set; }
      internal string ActualRight { get; set; }
      internal string ActualBottom { get; set; }

      public int GetLeftValue(Dictionary<string, int> parameterValues) {
        return Dorvara.Utilities.Evaluator.EvalToInteger(Area.ReplaceParameters(ActualLeft, parameterValues));
      }

      public int GetTopValue(Dictionary<string, int> parameterValues) {
        return Dorvara.Utilities.Evaluator.EvalToInteger(Area.ReplaceParameters(ActualTop, parameterValues));
      }

      public int GetRightValue(Dictionary<string, int> parameterValues) {
        return Dorvara.Utilities.Evaluator.EvalToInteger(Area.ReplaceParameters(ActualRight, parameterValues));
      }

      public int GetBottomValue(Dictionary<string, int> parameterValues) {
        return Dorvara.Utilities.Evaluator.EvalToInteger(Area.ReplaceParameters(ActualBottom, parameterValues));
      }
      
      /// <summary>
      /// Example: Left 2, Top 2, Right 4 and Bottom 4 give [2,2,4,4]; a side that is not set prints
      /// as nothing between its commas.
      /// </summary>
      public override string ToString()
      {
        return "[" + Left + "," + Top + "," + Right + "," + Bottom + "]";
      }
    }

    [TypeConverter(typeof(ExpandableObjectConverter))]
    public class Parameter
    {
      [XmlAttribute]
      public string Name { get; set; }
      [XmlAttribute]
      public int Value { get; set; }

      /// <summary>
      /// Example: Name border with Value 4 gives border = 4.
      /// </summary>
      public override string ToString() {
        return
            Name + " = " + Value;
      }
    }

    /// <summary>
    /// A named rectangle inside a node. Each edge is an expression string, so sizes can depend on
    /// skin and node parameters, and Name decides how DefaultAreaDrawer draws the area.
    /// </summary>
    [TypeConverter(typeof(ExpandableObjectConverter))]
    public class Area {
      [XmlAttribute]
      public string Name { get; set; }

      [DefaultValue(null)]
      public string Left { get; set; }

      [DefaultValue(null)]
      public string Top { get; set; }

      [DefaultValue(null)]
      public string Width { get; set; }

      [DefaultValue(null)]
      public string Height { get; set; }

      /// <summary>
      /// Hold Left, Top, Width and Height after skin-level substitution; they stay null until
      /// SchematicSkin.ReplaceExpressionParameters runs, and stay null for any bound that the XML
      /// does not give.
      /// </summary>
      internal string ActualLeft { get; set; }
      internal string ActualTop { get; set; }
      internal string ActualWidth { get; set; }
      internal string ActualHeight { get; set; }

      [DefaultValue(null)]
      public ImagePadding ImagePadding { get; set; }

      /// <summary>
      /// Replaces every literal occurrence of each key in turn. For keys of the form p["name"], as
      /// built by ReplaceExpressionParameters, the closing quote and bracket prevent one key from
      /// matching inside another. expression must not be null when the dictionary has entries,
      /// because Replace is called on it.
      /// </summary>
      internal static string ReplaceParameters(string expression, Dictionary<string, int> parameterValues) {
        foreach (var p in parameterValues)
          expression = expression.Replace(p.Key, p.Value.ToString());
        return expression;
      }

      /// <summary>
      /// Substitutes per-node parameters, evaluates to a double and truncates toward zero, so 12.9
      /// becomes 12 and -0.5 becomes 0. When the evaluator throws TargetInvocationException, its
      /// inner exception is shown in a message box and -1 is returned; other exception types
      /// propagate. The Top, Width and Height getters below work the same way.
      /// </summary>
      public int GetLeftValue(Dictionary<string, int> parameterValues) {
        try {
          double evaluation = Evaluator.EvalToDouble(ReplaceParameters(ActualLeft, parameterValues));
          return (int)evaluation;
        } catch (System.Reflection.TargetInvocationException e) {
          System.Windows.Forms.MessageBox.Show(e.InnerException.ToString(), "Parameter Error");
          return -1;
        }
      }

      public int GetTopValue(Dictionary<string, int> parameterValues) {
        try {
          double evaluation = Evaluator.EvalToDouble(ReplaceParameters(ActualTop, parameterValues));
          return (int)evaluation;
        } catch (System.Reflection.TargetInvocationException e) {
          System.Windows.Forms.MessageBox.Show(e.InnerException.ToString(), "Parameter Error");
          return -1;
        }
      }

      public int GetWidthValue(Dictionary<string, int> parameterValues) {
        try {
          double evaluation = Evaluator.EvalToDouble(ReplaceParameters(ActualWidth, parameterValues));
          return (int)evaluation;
        } catch (System.Reflection.TargetInvocationException e) {
          System.Windows.Forms.MessageBox.Show(e.InnerException.ToString(), "Parameter Error");
          return -1;
        }
      }

      public int GetHeightValue(Dictionary<string, int> parameterValues) {
        try {
          double evaluation = Evaluator.EvalToDouble(ReplaceParameters(ActualHeight, parameterValues));
          return (int)evaluation;
        } catch (System.Reflection.TargetInvocationException e) {
          System.Windows.Forms.MessageBox.Show(e.InnerException.ToString(), "Parameter Error");
          return -1;
        }
      }
      
      /// <summary>
      /// Lists which bounds are set, not their values: with Name Text and all four bounds set, the
      /// result is Text [Left, Top, Width, Height].
      /// </summary>
      public override string ToString()
      {
        string result = Name + " [";
        if (Left != null)
          result += "Left";
        if (Top != null)
          result += ", Top";
        if (Width != null)
          result += ", Width";
        if (Height != null)
          result += ", Height";
        result += "]";
        return result;
      }
    }


    /// <summary>
    /// A font description serialized as attributes; the GDI+ Font is built on first use and then
    /// cached.
    /// </summary>
    [TypeConverter(typeof(ExpandableObjectConverter))]
    public class FontInformation {
      /// <summary>
      /// These defaults match the DefaultValue attributes, so XmlSerializer leaves out values that
      /// were not changed.
      /// </summary>
      string familyName = "Myriad";
      float size = 10;
      FontStyle style = FontStyle.Regular;

      [XmlAttribute]
      [DefaultValue("Myriad")]
      public string FamilyName {
        get { return familyName; }
        // Any change clears the cache, so the next read of Font builds a font from the current
        // values.
        set { familyName = value; font = null; }
      }

      [XmlAttribute]
      [DefaultValue(10f)]
      public float Size {
        get { return size; }
        set { size = value; font = null; }
      }

      [XmlAttribute]
      [DefaultValue(FontStyle.Regular)]
      public FontStyle Style {
        get { return style; }
        set { style = value; font = null; }
      }

      Font font;

      [XmlIgnore]
      [Browsable(false)]
      public Font Font {
        get {
          if (font == null) {
            // The size is taken in pixels, the same unit as the Skin-level Font.
            font = new Font(FamilyName, Size, Style, GraphicsUnit.Pixel);
          }
          return font;
        }
      }

      public override string ToString() {
        return FamilyName + " " + Size + " " + Style;
      }
    }



    
    /// <summary>
    /// Gets the default skin.
    /// </summary>
    public static Skin Default {
      // Every read parses the embedded XML again and returns a new Skin, so changes made by one
      // caller never affect later reads; the boiler plate capture is also repeated on every read.
      get {
        Skin skin = null;
        using (var textReader = new StringReader(Resources.Files.Skin)) {
          using (var reader = new XmlTextReader(textReader)) {
            skin = (Skin)new System.Xml.Serialization.XmlSerializer(typeof(Skin)).Deserialize(reader);
          }
        }
        // Substitution comes before the capture so that the Actual* expressions exist when the
        // boiler plate view is built.
        skin.Schematic.ReplaceExpressionParameters();
        // Images are passed highest-numbered first; Load reverses its sorted file list to match
        // this order.
        skin.InitializeSchematicNodeSkinFromBoilerPlateBitmaps(new Bitmap[] { Resources.Images.Skin3, Resources.Images.Skin2, Resources.Images.Skin1, Resources.Images.Skin });

        return skin;
      }
    }

    /// <summary>
    /// Like Default but without boiler plate images: after substitution, all six schematic node
    /// skins share one MinimalSchematic drawer instance.
    /// </summary>
    public static Skin Minimalistic {
      get {
        Skin skin = null;
        using (var textReader = new StringReader(Resources.Files.MinimalisticSkin)) {
          using (var reader = new XmlTextReader(textReader)) {
            skin = (Skin)new System.Xml.Serialization.XmlSerializer(typeof(Skin)).Deserialize(reader);
          }
        }
        skin.Schematic.ReplaceExpressionParameters();

        var ii = skin.Schematic.Node.InternalInputs;
        var io = skin.Schematic.Node.InternalOutputs;
        var ipv = skin.Schematic.Node.InternalPortValue;
        var v = skin.Schematic.Node.Value;
        var r = skin.Schematic.Node.Rollup;
        
        ii.AreaDrawer = io.AreaDrawer = ipv.AreaDrawer = v.AreaDrawer = r.AreaDrawer = skin.Schematic.Node.AreaDrawer = new AreaDrawers.MinimalSchematic();

        return skin;
      }
    }

    /// <summary>
    /// For a Skin that the caller deserialized: resolves the skin-level parameters and sets one
    /// drawer on all six schematic node skins. If the substitution is skipped, the Actual*
    /// expressions stay null.
    /// </summary>
    public void InitializeAfterLoading(NodeSkin.IAreaDrawer areaDrawer) {
      Schematic.ReplaceExpressionParameters();

      var ii = Schematic.Node.InternalInputs;
      var io = Schematic.Node.InternalOutputs;
      var ipv = Schematic.Node.InternalPortValue;
      var v = Schematic.Node.Value;
      var r = Schematic.Node.Rollup;
      
      r.AreaDrawer = Schematic.Node.AreaDrawer = v.AreaDrawer = ipv.AreaDrawer = io.AreaDrawer = ii.AreaDrawer = areaDrawer;
    }


    /// <summary>
    /// Loads a skin from the specified directory path using the file name.  This method loads the .xml as well as
    /// any appropriately named .png boiler plate files.
    /// </summary>
    /// <param name="directoryPath">Path to the directory containing the skin .xml and .png files.</param>
    /// <param name="fileName">The file name for the skin.  This file name should be the same as the .png boiler plate
    /// files located in the same directory.</param>
    public static Skin Load(string directoryPath, string fileName, bool loadBoilerPlates = true) {
      // When the XML file is missing, a new Skin() with system colours and no Parameters is used,
      // and parameter substitution is skipped.
      var skinPath = Path.Combine(directoryPath, fileName + ".xml");

      Skin returnedSkin;
      if (File.Exists(skinPath)) {
        // Substitution runs right after loading, so the Actual* expressions are ready before any
        // bitmaps are captured.
        returnedSkin = skinPath.LoadXml<Skin>();
        returnedSkin.Schematic.ReplaceExpressionParameters();
      } else {
        returnedSkin = new Skin();
      }

      if (loadBoilerPlates) {
        // Bitmap.FromFile keeps each file open until its bitmap is disposed at the end of this
        // block. Ordinal sorting puts skin.png before skin1.png, because '.' sorts before the
        // digits, and puts skin10.png between skin1.png and skin2.png.
        var bitmaps = new List<Bitmap>();
        // The pattern fileName*.png also matches fileName.png itself as well as numbered variants.
        // Directory.GetFiles does not guarantee order, so the names are sorted first.
        foreach (var path in Directory.GetFiles(directoryPath, fileName + "*.png").OrderBy(path => path, StringComparer.Ordinal)) 
          bitmaps.Add((Bitmap)Bitmap.FromFile(path));

        // Example: skin.png, skin1.png and skin2.png become skin2, skin1, skin after Reverse. With
        // no matching files, the node skins keep the drawers they were constructed with.
        if (bitmaps.Count > 0) {
          // The sorted listing is reversed so the bitmaps line up with the order used by Default
          // (highest-suffixed first).
          bitmaps.Reverse();
          returnedSkin.InitializeSchematicNodeSkinFromBoilerPlateBitmaps(bitmaps.ToArray());
        }
        // The bitmaps are disposed right after the capture, so the capture must not keep
        // references to them.
        foreach (var bitmap in bitmaps)
          bitmap.Dispose();
      }

      return returnedSkin;
    }

    /// <summary>
    /// Works in two steps: it builds a fresh boiler plate view from this skin, then lets
    /// BoilerPlateBitmaps.CaptureBoilerPlateBitmap work from that view and the given images.
    /// </summary>
    public void InitializeSchematicNodeSkinFromBoilerPlateBitmaps(Bitmap[] boilerPlateBitmaps) {
      bool showGrid = Schematic.ShowGrid;
      Schematic view = this.CreateBoilerPlateSchematicView();
      BoilerPlateBitmaps.CaptureBoilerPlateBitmap(view, boilerPlateBitmaps);
      Schematic.ShowGrid = showGrid;
    }

    /// <summary>
    /// Sets up a schematic view as a boiler plate.  This connects up input ports to the top and output
    /// ports to the bottom of the node that is created.
    /// </summary>
    public void SetBoilerPlateSchematicView(Schematic view) {
      // The skin is attached before any node is added, so every node added below belongs to a view
      // that already uses this skin.
      view.Skin = this;
      view.EnableRadar = false;
      view.FillBackground = false;
      // Writes to the skin itself, not only to the view; InitializeSchematicNodeSkinFromBoilerPlateBitmaps
      // and GenerateBoilerPlateSchematicNodeBitmap put the grid back after the capture or drawing.
      Schematic.ShowGrid = false;

      // Create internal input and output ports
      view.ShowInternalInputs = true;
      // Four ports on each side, one for each state shown: free, connected, hidden and
      // incompatible. The Connected ones are wired to a value node further down.
      view.InternalInputs.AddInput("Free", null, 0);
      view.InternalInputs.AddInput("Connected", null, 1);
      var hiddenIn = view.InternalInputs.AddInput("Hidden", null, 2);
      var incompatIn = view.InternalInputs.AddInput("Incompat.", null, 3);
      view.InternalInputs.LayoutNodes();
      hiddenIn.HasHiddenInputConnection = true;
      incompatIn.IsInputCompatible = false;

      view.ShowInternalOutputs = true;
      view.InternalOutputs.AddOutput("Free", null, 0);
      view.InternalOutputs.AddOutput("Connected", null, 1);
      var hiddenOut = view.InternalOutputs.AddOutput("Hidden", null, 2);
      var incompatOut = view.InternalOutputs.AddOutput("Incompat.", null, 3);
      view.InternalOutputs.LayoutNodes();
      hiddenOut.HasHiddenOutputConnections = true;
      incompatOut.IsOutputCompatible = false;

      // The expanded sample node. It must be the first entry of view.Nodes, because
      // UpdateBoilerPlateSchematicViewNodeLayout reads the four samples by position 0 to 3, in the
      // order they are added here.
      var boilerPlateNode = new Schematic.SchematicNode(string.Empty);
      view.Nodes.Add(boilerPlateNode);
      // A single blank 100×100 image shared by the three other sample nodes; the expanded sample
      // has no image.
      var expImage = new Bitmap(100, 100);
      

      // Expanded
      boilerPlateNode.Name = "Expanded Node";
      boilerPlateNode.TypeName = "Node Type";

      var rollup = new Schematic.RollupNode("Expanded Rollup");
      var collapsedRollup = new Schematic.RollupNode("Collapsed Rollup");
      // One value node for each port state, placed in the expanded rollup. The last one is added
      // to the selection so that the selected text colour appears.
      var freePort = new Schematic.ValueNode("Free ports",null, true, true);
      var connectedPort = new Schematic.ValueNode("Connected ports", null, true, true);
      var hiddenPort = new Schematic.ValueNode("Hidden ports",null, true, true);
      var incompatPort = new Schematic.ValueNode("Incompat. ports", null, true, true);
      var selected = new Schematic.ValueNode("Selected",null, true, true);
      
      // Connect these up
      hiddenPort.HasHiddenInputConnection = true;
      hiddenPort.HasHiddenOutputConnections = true;
      incompatPort.IsInputCompatible = incompatPort.IsOutputCompatible = false;

      boilerPlateNode.Nodes.Add(rollup);
      rollup.Nodes.Add(freePort);
      rollup.Nodes.Add(connectedPort);
      rollup.Nodes.Add(hiddenPort);
      rollup.Nodes.Add(incompatPort);
      rollup.Nodes.Add(selected);
      view.Selection.Add(selected);

      // Wires the Connected internal output to the Connected value node, and that node on to the
      // Connected internal input, so both internal ports and the value node show a connection.
      connectedPort.InputConnection = view.InternalOutputs.Outputs[1];
      ((Schematic.ValueNode)view.InternalInputs.Nodes[1]).InputConnection = connectedPort;
      
      boilerPlateNode.Nodes.Add(collapsedRollup);

      // Relax the node height and width constraints, 
      // compute the minimum height of the node and set it to that. 
      rollup.Collapsed = false;
      boilerPlateNode.Collapsed = false;
      collapsedRollup.Collapsed = true;
      boilerPlateNode.ResizeToFitText(int.MinValue, int.MaxValue);
      // Sets HeadHeight so that HeadHeight plus DropDownHeight is 230; for example, a
      // DropDownHeight of 150 gives a HeadHeight of 80.
      boilerPlateNode.HeadHeight = 230 - boilerPlateNode.DropDownHeight;


      // Collapsed
      var boilerPlateNodeCollapsed = new Schematic.SchematicNode(string.Empty);
      boilerPlateNodeCollapsed.Image = expImage;
      view.Nodes.Add(boilerPlateNodeCollapsed);
      boilerPlateNodeCollapsed.Name = "Collapsed Node";
      boilerPlateNodeCollapsed.TypeName = "Node Type";
      boilerPlateNodeCollapsed.Collapsed = true;      
      boilerPlateNodeCollapsed.IsImageCollapsed = true;
      // The collapsed samples take the expanded node's width so the column lines up; the selected
      // expanded sample below uses a fixed width of 100.
      boilerPlateNodeCollapsed.Width = boilerPlateNode.Width;

      // Collapsed and Selected
      var boilerPlateNodeCollapsedSelected = new Schematic.SchematicNode(string.Empty);
      boilerPlateNodeCollapsedSelected.Image = expImage;
      view.Nodes.Add(boilerPlateNodeCollapsedSelected);
      view.Selection.Add(boilerPlateNodeCollapsedSelected);
      boilerPlateNodeCollapsedSelected.Name = "Selected Node";
      boilerPlateNodeCollapsedSelected.TypeName = "Node Type";
      boilerPlateNodeCollapsedSelected.Collapsed = true;      
      boilerPlateNodeCollapsedSelected.IsImageCollapsed = true;
      boilerPlateNodeCollapsedSelected.Width = boilerPlateNode.Width;

      // Selected and Expanded
      var boilerPlateNodeExpSelected = new Schematic.SchematicNode(string.Empty);
      boilerPlateNodeExpSelected.Image = expImage;
      view.Nodes.Add(boilerPlateNodeExpSelected);
      view.Selection.Add(boilerPlateNodeExpSelected);
      boilerPlateNodeExpSelected.Name = "Selected/Expanded";
      boilerPlateNodeExpSelected.TypeName = "Node Type";
      boilerPlateNodeExpSelected.Collapsed = false;
      boilerPlateNodeExpSelected.IsImageCollapsed = false;
      boilerPlateNodeExpSelected.Width = 100;
      
      // The view is used only for capture and drawing, so zooming, panning, resizing and moving
      // are switched off.
      view.IsZoomable = false;
      view.IsPannable = false;
      view.ResizableNodes = false;
      view.MovableNodes = false;


      // Places the four samples and sizes the view before the internal port columns are laid out.
      UpdateBoilerPlateSchematicViewNodeLayout(view);
      // The following layout is necessary because we don't want resizing to
      // occur
      view.LayoutInternalPortNodes();
    }

    /// <summary>
    /// Reads the sample nodes by position, so view.Nodes must keep the order in which
    /// SetBoilerPlateSchematicView adds them. The node column starts InternalOutputs.Width + 20
    /// from the left. The expanded sample is on top, with the collapsed and selected collapsed
    /// samples stacked below it, and the selected expanded sample sits to the right of that pair.
    /// </summary>
    public void UpdateBoilerPlateSchematicViewNodeLayout(Schematic view) {
      var boilerPlateNode = view.Nodes[0];
      var boilerPlateNodeCollapsed = view.Nodes[1];
      var boilerPlateNodeCollapsedSelected = view.Nodes[2];
      var boilerPlateNodeExpSelected = view.Nodes[3];

      boilerPlateNode.LayoutNodes();
      boilerPlateNodeCollapsed.LayoutNodes();
      boilerPlateNodeCollapsedSelected.LayoutNodes();
      boilerPlateNodeExpSelected.LayoutNodes();

      boilerPlateNode.Offset = new PointF(view.InternalOutputs.Width + NodesPadding, 0);
      // Example: with InternalOutputs.Width 60 and an expanded node 230 high, the collapsed sample
      // goes to (80, 230); a collapsed height of 40 then puts the selected collapsed sample at
      // (80, 270).
      boilerPlateNodeCollapsed.Offset = new PointF(view.InternalOutputs.Width + NodesPadding, boilerPlateNode.Height + VerticalNodesPadding);
      boilerPlateNodeCollapsedSelected.Offset = new PointF(view.InternalOutputs.Width + NodesPadding, boilerPlateNodeCollapsed.Offset.Y + boilerPlateNodeCollapsed.Height + VerticalNodesPadding);
      boilerPlateNodeExpSelected.Offset = new PointF(boilerPlateNodeCollapsedSelected.Offset.X + boilerPlateNodeCollapsedSelected.Width, boilerPlateNode.Height + VerticalNodesPadding);

      // Expand it to the collapsed node height
      boilerPlateNodeExpSelected.Height = boilerPlateNodeCollapsed.Height + VerticalNodesPadding + boilerPlateNodeCollapsedSelected.Height;


      // The proportion constraint is off while width, height and zoom are set independently below.
      view.ConstrainZoomProportions = false;

      // Example at Scale 1: InternalOutputs.Width 60, widest sample 200 and InternalInputs.Width
      // 60 give 60 + 20 + 200 + 20 + 60 = 360. The cast truncates after scaling, so 361 at Scale
      // 1.5 gives 541.
      view.Width = (int)((view.InternalOutputs.Width + NodesPadding + System.Math.Max(boilerPlateNode.Width, boilerPlateNodeCollapsed.Width) + NodesPadding + view.InternalInputs.Width) * Schematic.Scale);
      // The height ends at the bottom of the selected collapsed sample: 270 + 40 = 310 in the
      // example above.
      view.Height = (int)((boilerPlateNodeCollapsedSelected.Offset.Y + boilerPlateNodeCollapsedSelected.Height) * Schematic.Scale);
      view.Zoom = Schematic.Scale;

      view.ConstrainZoomProportions = true;
    }

    /// <summary>
    /// Creates a boiler plate schematic view by both calling SetBoilerPlateSchematicView 
    /// and UpdateBoilerPlateSchematicViewNodeLayout.
    /// </summary>
    public Schematic CreateBoilerPlateSchematicView()
    {
      // SetBoilerPlateSchematicView already calls UpdateBoilerPlateSchematicViewNodeLayout, so the
      // returned view is fully laid out.
      var view = new Schematic();
      SetBoilerPlateSchematicView(view);
      return view;
    }

    /// <summary>
    /// Generates all the boilerplate nodes and the port nodes and combines them into a single bitmap.
    /// Useful for clicking and saving the resulting images for default purposes.
    /// </summary>
    public Bitmap GenerateBoilerPlateSchematicNodeBitmap(bool useSkin) {
      // The new 32-bit ARGB bitmap starts fully transparent, and the view does not fill its
      // background, so pixels left unpainted stay transparent. The caller owns the returned bitmap
      // and must dispose it.
      bool showGrid = Schematic.ShowGrid;
      var view = CreateBoilerPlateSchematicView();
      Bitmap bitmap = new Bitmap(view.Width, view.Height, PixelFormat.Format32bppArgb);
      using (Graphics graphics = Graphics.FromImage(bitmap))
      {
        var context = new GraphicsContext(graphics);
        // The transform is set with scale 1 at the origin; the view's Zoom, set from
        // Schematic.Scale during layout, determines the drawing size.
        using (context.SetTransform(1, new PointF(0, 0))) {
          // useSkin is passed to OnDraw inverted: true passes false, and false passes true.
          if (useSkin)
            view.OnDraw(context, false);
          else 
            view.OnDraw(context, true);
        }
      }
      Schematic.ShowGrid = showGrid;


      return bitmap;
    }

    /// <summary>
    /// Gets the node skin that corresponds to the specified node.
    /// </summary>
    internal NodeSkin GetChildNodeSkin(NodeView.Node childNode)
    {
      // The tests run from top to bottom and the first match wins, so a node type that passes
      // several tests gets the earlier skin. Value nodes are split by parent: under an internal
      // inputs or outputs node they get InternalPortValue, and elsewhere Value. Any type that
      // matches no test yields null, so callers must handle a missing skin.
      if (childNode is Schematic.ValueNode) {
        if (childNode.Parent is Schematic.InternalInputsNode || childNode.Parent is Schematic.InternalOutputsNode) {
          return Schematic.Node.InternalPortValue;
        } else
          return Schematic.Node.Value;
        
      } else if (childNode is Schematic.RollupNode) {
        return Schematic.Node.Rollup;
      } else if (childNode is Schematic.SchematicNode) {
        return Schematic.Node;
      } if (childNode is Schematic.InternalInputsNode) {
        return Schematic.Node.InternalInputs;
      } else if (childNode is Schematic.InternalOutputsNode) {
        return Schematic.Node.InternalOutputs;
      } else
        return null;
    }
  }
}
