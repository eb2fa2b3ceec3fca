/*
 * The model of a server mask that ParseLine builds and Program prints and edits. A ScreenStructure
 * keeps its elements in receive order plus its mask-level functions; containers own records and
 * popup functions, and canvases own positioned fields. Collections are get-only and created with
 * their owner, so callers add to them but cannot replace them.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ELVAZO.NetworkClient.Model
{
    /// <summary>
    /// Eine Bildschirmmaske, wie sie der Server aufbaut
    /// </summary>
    public class ScreenStructure
    {
        public string ProgramName { get; set; }
        public string MaskName { get; set; }
        public bool CanClose { get; set; }
        public Position Position { get; set; }
        /// <summary>
        /// When null, CFG lines go to the client-wide configuration and ComposeSettings sends
        /// nothing.
        /// </summary>
        public ConfigPresentationMask MaskPresentationConfig { get; set; }
        /// <summary>
        /// Order matters: FindScreenElement and Program pick the first matching element.
        /// </summary>
        public ScreenElementList Elements { get; } = new ScreenElementList();
        public List<ScreenFunction> Functions { get; } = new List<ScreenFunction>();
    }

    /// <summary>
    /// Ein Menüprogramm, das der Client nicht unterstützt
    /// </summary>
    public class ScreenStructureMenu : ScreenStructure
    {
    }

    public class Position
    {
        public Position(int left, int top, int width, int height)
        {
            this.Left = left;
            this.Top = top;
            this.Width = width;
            this.Height = height;
        }

        public int Left { get; set; }
        public int Top { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
    }

    #region Elemente

    public abstract class ScreenElement
    {
        public string Name { get; set; }
    }

    public class ScreenElementList : List<ScreenElement>
    {
        /// <summary>
        /// Returns the first element in list order that matches predicate, or null.
        /// </summary>
        public ScreenElement FindScreenElement(Func<ScreenElement, bool> predicate)
        {
            return this.FirstOrDefault(predicate);
        }
    }

    public class ScreenField : ScreenElement
    {
        public string Description { get; set; }
        public string Value { get; set; }
    }

    public class ScreenContainer : ScreenElement
    {
        public List<ScreenRecord> Records { get; } = new List<ScreenRecord>();
        public List<ScreenFunction> Popups { get; } = new List<ScreenFunction>();
        /// <summary>
        /// Not set by ParseLine; ToAction uses it when rec is typed without a popup name.
        /// </summary>
        public ScreenFunction DefaultPopup { get; set; }
    }

    public class ScreenRecord
    {
        public string Key { get; set; }
        public string Text { get; set; }
    }

    public class ScreenImage : ScreenElement
    {
        public bool IfsImage { get; set; }
        /// <summary>
        /// Created with the image; its Data stays null until Program's BinaryFileLoaded decodes a
        /// file of the same name.
        /// </summary>
        public ScreenImageData Image { get; } = new ScreenImageData();
    }

    public class ScreenImageData
    {
        public System.Drawing.Image Data { get; set; }
    }

    /// <summary>
    /// Der Anzeigebereich des Designers
    /// </summary>
    public class ScreenCanvas : ScreenElement
    {
        public int Rows { get; set; }
        public int Columns { get; set; }
        public List<ScreenCanvasField> Fields { get; } = new List<ScreenCanvasField>();
    }

    public class ScreenCanvasField
    {
        public string Name { get; set; }
        public int Row { get; set; }
        public int Column { get; set; }
        /// <summary>
        /// Set by the console delete command and sent as 1 by ComposeCanvasFields.
        /// </summary>
        public bool Deleted { get; set; }
    }

    #endregion

    #region Funktionen

    public class ScreenFunction
    {
        public string Name { get; set; }
        public string Text { get; set; }
    }

    public class ScreenFunctionAdditional : ScreenFunction
    {
    }

    public class ScreenFunctionExternalApp : ScreenFunction
    {
        public string CommandLine { get; set; }
    }

    #endregion
}
