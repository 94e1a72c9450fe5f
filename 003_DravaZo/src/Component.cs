/*
 * A component node whose text splits on the message's subcomponent separator into SubComponent
 * children, keyed by one-based position strings. Parsing is lazy through BasePart's Load; GetPart,
 * SetCurrentPath and the interface getters call Load first. ToString rejoins the children so that
 * RebuildParentTextQuietly can carry their edits upward. The IHL7Component members expose the same
 * data through the integration interfaces, and a debugger proxy shows text, code and
 * subcomponents.
 */
namespace DravaZo
{
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    using DravaZo.Integrations;
    using DravaZo.MessageParsers;

    [DebuggerDisplay("{DebuggerDisplay,nq}")]
    [DebuggerTypeProxy(typeof(ComponentDebuggingProxy))]
    public class Component : BasePart, IHL7Component, IHL7Part
	{
        public Component(string text, BasePart parent, string locationCode, int index, int documentLocation) : base(text, parent, locationCode, index, documentLocation)
        {
            LocationOfFirstCharacter = documentLocation;
        }

        /// <summary>
        /// The text after the opening parenthesis is cut to 60 - (int)(pathLength * 0.85)
        /// characters so values roughly line up; a 7-character path gives 55.
        /// </summary>
        private string DebuggerDisplay
        {
            get
            {
                var type = GetPath();
                var name = "";
                var fill = @"                                                            ";
                return type + "(" + (name + ") " + fill).Substring(0, 60 - (int)((type.Length + name.Length) * .85)) + "  =" + Text;
            }
        }

        public override void Reload()
        {
            base.Reload();
        }

        /// <summary>
        /// HasChildren is true only when the text held a subcomponent separator, since a single
        /// piece yields an empty dictionary.
        /// </summary>
        protected override void LoadChildParts()
        {
            SubComponents = GetSubComponents(this);
            HasChildren = SubComponents.Count > 0;
            ChildParts = SubComponents.Values.Cast<BasePart>().ToList();
        }
        public Dictionary<string, SubComponent> SubComponents { get; set; }
		public SubComponent CurrentSubComponent => (SubComponent)CurrentChildPart;

        public override string GetCurrentPath()
        {
            if (CurrentChildPart != null)
            {
                return LocationCode + "." + CurrentChildPart.GetCurrentPath();
            }
            return LocationCode;
        }

        public override string GetPath()
        {
            var retVal = "";
            if (Parent != null)
            {
                retVal = Parent.GetPath();
            }
            return retVal + "." + LocationCode;
        }

        public override string GetDescriptionName()
		{
			if (Parent == null)
			{
				return "";
			}
			return Parent.GetDescriptionName();
		}
		public string[] SplitComponentsIntoSubComponents(string text)
		{
			return Split(text, Message.SubComponentSeperator);
		}
		public Dictionary<string, SubComponent> GetSubComponents(Component component)
		{
			return GetSubComponents(component.Text);
		}
		/// <summary>
		/// Returns an empty dictionary unless the split yields at least two pieces. Each
		/// subcomponent's start is its offset within this component, advancing by its length plus
		/// one: with &amp; as separator, A&amp;BC&amp;D gives keys 1, 2, 3 at offsets 0, 2, 5.
		/// Children are parented to this component whatever text is passed.
		/// </summary>
		public Dictionary<string, SubComponent> GetSubComponents(string text)
		{
			var subComponentList = SplitComponentsIntoSubComponents(text);
			var subComponentsDic = new Dictionary<string, SubComponent>();
			if (subComponentList.GetUpperBound(0) > 0)
			{
				var index = 0;
				var char_loc = 0;
				foreach (var subComponent in subComponentList)
				{
					var newsubComponet = new SubComponent(subComponent, this, (index + 1).ToString(), index, char_loc);
					subComponentsDic.Add((index + 1).ToString(), newsubComponet);
					index++;
					char_loc += subComponent.Length + 1;
				}
			}
			return subComponentsDic;
		}

		/// <summary>
		/// Resolves only paths that name a subcomponent; when the path ends at subcomponent level
		/// that child is returned (null if the key is absent), otherwise the child is asked to
		/// continue. Anything else returns null.
		/// </summary>
		public override BasePart GetPart(PathSplitter path)
		{
			Load();
			if (!string.IsNullOrEmpty(path.SubComponent))
			{
				var subcomponent = GetSubComponent(path);
				if (path.PathTerminationPoint == PathTypes.SubComponent)
				{
					return subcomponent;
				}
				else if (subcomponent != null)
				{
					BasePart part = subcomponent.GetPart(path);
					if (part != null)
					{
						return part;
					}
				}
			}

			return null;
		}

		/// <summary>
		/// Does not call Load, so SubComponents must already be filled; the callers here load
		/// first.
		/// </summary>
		public BasePart GetSubComponent(PathSplitter path)
		{
			if (SubComponents.ContainsKey(path.SubComponent))
			{
				return SubComponents[path.SubComponent];
			}
			return null;
		}

		/// <summary>
		/// Makes the named subcomponent current and returns a span relative to this component: a
		/// deeper span shifted by the subcomponent's offset, or the subcomponent's own offset and
		/// length. An unknown key clears the current child and returns null.
		/// </summary>
		public override PositionInTheDocument SetCurrentPath(PathSplitter path)
        {
            Load();
            if (!string.IsNullOrEmpty(path.SubComponent))
            {
                CurrentChildPart = GetSubComponent(path);
                if (CurrentChildPart != null)
                {
                    var docPosition = CurrentChildPart.SetCurrentPath(path);
                    if (docPosition != null)
                    {
                        docPosition.Start += CurrentSubComponent.LocationOfFirstCharacter;
                        return docPosition;
                    }
                    return new PositionInTheDocument(CurrentSubComponent.LocationOfFirstCharacter, CurrentSubComponent.Text.Length);
                }
            }
            return null;
        }

        /// <summary>
        /// Rebuilds the text from the children joined by the subcomponent separator, then trims one
        /// trailing character if the result ends with it. Example: children A and an empty last
        /// piece give "A&amp;&amp;", trimmed to "A&amp;", so the empty last subcomponent survives.
        /// </summary>
        public override string ToString()
		{
			string text = "";
			if (SubComponents != null && SubComponents.Count > 0)
			{
				foreach (BasePart part in ChildParts)
				{
					if (part.HasChildren)
					{
						text += part + Message.SubComponentSeperator;
					}
					else
					{
						text += part.Text + Message.SubComponentSeperator;
					}
				}
			}
			else
			{
				text = Text;
			}
			if (text.EndsWith(Message.SubComponentSeperator))
			{
				text = text.Substring(0, text.Length - 1);
			}
			return text;
		}

		#region DravaZo.Integrations.IHL7Component
		public IHL7SubComponents GetSubComponents()
		{
			Load();
			return new SubComponents(SubComponents.Values.ToList<IHL7SubComponent>());
		}

		public IHL7SubComponent GetSubComponent(int subComponentLocation)
		{
			Load();
			var subcompLocationAsString = subComponentLocation.ToString();
			return GetSubComponent(subcompLocationAsString);
		}

		public IHL7SubComponent GetSubComponent(string locationCode)
		{
			Load();
			if (SubComponents.ContainsKey(locationCode))
			{
				return SubComponents[locationCode];
			}
			return null;
		}

		public void SetTextEncoded(string text) { ((IHL7Part)this).SetText(Helpers.HL7Encode(text)); }

		/// <summary>
		/// Writes the text and rebuilds ancestors without raising events, repositioning or
		/// reparsing this component's children.
		/// </summary>
		void IHL7Part.SetText(string text)
		{
			SetTextQuietly(text);
			RebuildParentTextQuietly();
		}

		/// <summary>
		/// A component without subcomponents answers position 1 with its whole text and any other
		/// position with an empty string: ABC gives ABC for 1 and "" for 2.
		/// </summary>
		public string GetSubComponentValue(int subComponentLocation)
		{
			var subcomp = GetSubComponent(subComponentLocation);
			if (subcomp != null)
			{
				return ((IHL7Part)subcomp).Text;
			}

			if (subComponentLocation == 1)
			{
				return Text;
			}
			return "";
		}
		#endregion

	}

	/// <summary>
	/// Debugger view of a Component showing its text, location code and subcomponents, with the
	/// wrapped instance hidden; expanding the subcomponents calls Load.
	/// </summary>
	public class ComponentDebuggingProxy
	{
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		public Component BaseType { get; set; }
		public ComponentDebuggingProxy(Component basetype)
		{
			BaseType = basetype;
		}

		public string Text => BaseType.Text;

	    public string LocationCode => BaseType.LocationCode;

	    public ICollection<IHL7SubComponent> DebugHelperComponents => BaseType.GetSubComponents();
	}

}
