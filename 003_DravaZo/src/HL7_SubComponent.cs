using System.Diagnostics;
using System.Linq;

namespace DravaZo
{
    [DebuggerDisplay("{DebuggerDisplay,nq}")]
    [DebuggerTypeProxy(typeof(SubComponentDebuggingProxy))]
    public class SubComponent : BasePart, DravaZo.Integrations.IHL7SubComponent
    {

        public SubComponent(string text, BasePart? parent, string locationCode, int index, int documentLocation) : base
            (text, parent, locationCode, index, documentLocation)
        {
			// A subcomponent has no offset of its own within a parent, so its document location is
			// also where its first character is.
			LocationOfFirstCharacter = documentLocation;
		}

      

        protected override void LoadChildParts()
        {
            // nothing to load.
        }

        /// <summary>
        /// A subcomponent, being the bottom of the HL7 parts, has no child parts
        /// </summary>
        public override BasePart SetCurrentLocation(int location)
        {
            // does nothing, but keeps signature compatibility.
            return null;
        }

        /// <summary>
        /// Returns the description contained in each part of the HL7 field.
        /// </summary>
        public override string GetDescriptionName()
		{
			if (Parent == null)
				return "";
			else
				return Parent.GetDescriptionName();
		}

		/// <summary>
		/// Returns the location of the current HL7 part.
		/// </summary>
		public override string GetCurrentPath()
		{
			return LocationCode;
		}

		/// <summary>
		/// Gets the path from the top of the document, such as OBR[3]-7.1
		/// </summary>
		public override string GetPath()
		{

            string result = "";
            if (Parent != null)
                    result = Parent.GetPath();

            // The path is joined with '.', so for component 5.1 and subcomponent 2 the result ends
            // in ".2".
            return result + "." + LocationCode;
		}

        /// <summary>
        /// A subcomponent, being the bottom of the HL7 parts, has no child parts to ask.
        /// </summary>
        public override BasePart? GetPart(PathSplitter path)
        {
            return null;
        }

        /// <summary>
        /// A subcomponent, being the bottom of the HL7 parts, has no child parts to ask.
        /// </summary>
        public override PositionInTheDocument? SetCurrentPath(PathSplitter path)
        {
            return null;
        }

        /// <summary>
        /// Sets the object's text value, escaping any HL7 characters within,
        /// and updates the parents with the new text value.
        /// For example, given a subcomponent, PID-5.1.1, with a value of 
        /// "ABC", if you set the value to "DEF", then that part and all *parent*
        /// parts are updated with a value of "DEF".
        /// </summary>
        /// <param name="text"></param>
        public void SetTextEncoded(string text)
        {
            ((Integrations.IHL7Part)this).SetText(MessageParsers.Helpers.HL7Encode(text));
        }

		void Integrations.IHL7Part.SetText(string text)
		{
            // Unlike Segment, this does not call Reload, because a subcomponent has no children to
            // reparse.
            SetTextQuietly(text);
            RebuildParentTextQuietly();
        }
    }
    /// <summary>
    /// If you hover over a SubComponent while running in debug, this controls the debugvisualizer and what you'll see.  A simple
    /// one - the canonical text and the location code.
    /// </summary>
    public class SubComponentDebuggingProxy
    {

        public SubComponentDebuggingProxy(SubComponent basetype)
		{
			BaseType = basetype;
		}
	    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
		public SubComponent BaseType{ get;  set; }

        public string Text => BaseType.Text;
        public string LocationCode => BaseType.LocationCode;


    }
}
