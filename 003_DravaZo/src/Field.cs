/*
 * Models one delimited field of an HL7-style message as a node in a part tree. It splits its text
 * into numbered components and resolves paths down to a component or sub-component. Components are
 * built lazily: public lookups call Load() first, which fills Components and ChildParts through
 * LoadChildParts. Path navigation records the chosen child in CurrentChildPart and reports the
 * matching character range, with offsets relative to this field's text. It also finds sibling
 * fields that share a RepeatGroup and rebuilds text from its components.
 */
using DravaZo.Integrations;
using DravaZo.MessageParsers;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace DravaZo
{
    [System.Diagnostics.DebuggerDisplay("{DebuggerDisplay,nq}")]
    [System.Diagnostics.DebuggerTypeProxy(typeof(FieldDebuggingProxy))]
    public class Field : BasePart, IHL7Field
    {

        /// <summary>
        /// Pads with a slice of ") " plus spaces so values roughly line up; for a 20-character path
        /// the slice is 60 - 17 = 43 characters long.
        /// </summary>
        private string DebuggerDisplay
        {
            get
            {
                string path = this.GetPath();
                string desc = "";
                string spaces = "                                                            ";
                return path + "(" + (desc + ") " + spaces).Substring(0, 60 - (int)((path.Length + desc.Length) * 0.85)) + "  =" + this.Text;
            }
        }

        public Field(string text, BasePart parent, string locationCode, int index, int documentLocation) : base(text, parent, locationCode, index, documentLocation)
        {

        }

        protected override void LoadChildParts()
        {
            // Components and ChildParts hold the same Component objects, so navigation and
            // ToString see one set.
            Components = GetComponents(this);
            HasChildren = Components.Count > 0;
            ChildParts = this.Components.Values.Cast<BasePart>().ToList();
           
        }

        public Dictionary<string, Component> Components { get; set; }
        public Component CurrentComponent => (Component)this.CurrentChildPart;

        public override string GetCurrentPath()
        {
           
            if (CurrentChildPart != null)
            {

                // Joins the location codes of the chain of current children with dots, stopping at
                // the first part with no current child.
                return LocationCode +"." + CurrentChildPart.GetCurrentPath();
            }
            return LocationCode;
        }
        public override string GetPath()
        {
            var parentString = "";
            if (Parent != null)
            {
                parentString = this.Parent.GetPath();
            }
            // A field with no parent gives a path starting with "-".
            return parentString + "-" + this.LocationCode;
        }

        public bool IsRepeatField
        {
            // A repeat location code carries a bracketed repeat number, as in the "2[3]" form
            // built by GetComponent(int, int).
            get { return LocationCode.Contains("["); }
        }

        public bool IsFieldRepeated { get; set; }

        public override string GetDescriptionName()
        {
            if (this.Parent == null)
                return this.Index.ToString();

            return this.Parent.GetDescriptionName() + "." + (this.Index + 1);
        }
        public string[] SplitFieldsIntoComponents(string field)
        {
            return this.Split(field, Message.ComponentSeperator);
        }
        public Dictionary<string, Component> GetComponents(Field field)
        {
            return this.GetComponents(field.Text);
        }

        public Dictionary<string, Component> GetComponents(string text)
        {
            // A field whose whole text is the separator definition gets no components.
            if (text == HL7Message.SeperatorText)
                return new Dictionary<string, Component>();


            var parts = SplitFieldsIntoComponents(text);
            var dictionaryOfParts = new Dictionary<string, Component>();

            // Components are only made when there are at least two parts, or one part holding a
            // sub-component separator. A plain value such as "ABC" keeps an empty dictionary and
            // is read through Text.
            if (parts.GetUpperBound(0) > 0 || parts[0].Contains(Message.SubComponentSeperator))
            {
                var index = 0;
                var location = 0;
                foreach (var part in parts)
                {
                    // Keys are one-based strings. location is the offset of each part's first
                    // character, adding 1 for the separator; taking ^ as the component separator,
                    // "A^BC^D" gives offsets 0, 2 and 5.
                    var component = new Component(part, this, (index + 1).ToString(), index, location);
                    dictionaryOfParts.Add((index + 1).ToString(), component);
                    index++;
                    location += part.Length + 1;
                }
            }

            return dictionaryOfParts;
        }

        public override BasePart GetPart(PathSplitter path)
        {
            Load();
            if (!string.IsNullOrEmpty(path.Component))
            {
                //this returns the  component subcomponent
                var component = (Component)GetComponent(path);
                // When the path ends at the component level, the lookup result is returned even if
                // it is null.
                if (path.PathTerminationPoint == PathTypes.Component)
                {
                    return component;
                }
                if (component != null)
                {
                    var subComponentPart = component.GetPart(path);
                    if (subComponentPart != null)
                        return subComponentPart;
                    else if (path.SubComponent == "1")
                        return component;
                }
            }

            return null;

           
        }

        /// <summary>
        /// Does not call Load(), so Components must already be filled; GetPart and SetCurrentPath
        /// call Load() before using it.
        /// </summary>
        public BasePart GetComponent(PathSplitter path)
        {
            if (this.Components.ContainsKey(path.Component))
            {
                return this.Components[path.Component];
            }
            return null;
        }
        public IHL7Component GetComponent(int componentLocation)
        {
            Load();
            var lookupKey = componentLocation.ToString();
            return GetComponent(lookupKey);
        }

        public IHL7Component GetComponent(int componentLocation, int repeatIndex)
        {
            Load();
            var lookupKey = componentLocation.ToString();
            // A repeat index of 1 or less uses the plain key, so component 2 repeat 3 looks up
            // "2[3]".
            if (repeatIndex > 1)
            {
                lookupKey = $"{lookupKey}[{repeatIndex}]";
            }

            return GetComponent(lookupKey);
        }
        public IHL7Component GetComponent(string locationCode)
        {
            Load();
            if (this.Components.ContainsKey(locationCode))
            {
                return this.Components[locationCode];
            }

            return null;
        }

        public override PositionInTheDocument SetCurrentPath(PathSplitter path)
        {
            Load();
            if (!string.IsNullOrEmpty(path.Component))
            {
                //this returns the  component subcomponent
                CurrentChildPart = GetComponent(path);
                if (CurrentChildPart != null)
                {

                    var positionInTheDocument = this.CurrentChildPart.SetCurrentPath(path);

                    if (positionInTheDocument != null)
                    {
                        // The child reports its range relative to its own text, so the component's
                        // offset is added. For "A^BC^D", a range at 0 inside component 2 becomes
                        // 2.
                        positionInTheDocument.Start += this.CurrentComponent.LocationOfFirstCharacter;
                        return positionInTheDocument;
                    }
                    else
                    {
                        // If the child resolves no narrower range, the whole component is covered,
                        // e.g. start 2 and length 2 for "BC".
                        return new PositionInTheDocument(this.CurrentComponent.LocationOfFirstCharacter, this.CurrentComponent.Text.Length);
                    }
                }
            }

            return null;
            
           
        }
        public bool IsHeader
        {
            get { return this.LocationCode == ""; }
        }
        public string RepeatGroup { get; set; }

        public List<Field> GetRelatedRepeatField()
        {
            // This overload excludes the current field, while GetRelatedRepeatFields() with no
            // argument includes it.
            return GetRelatedRepeatField(true);
        }

        public List<Field> GetRelatedRepeatField(bool excludeCurrent)
        {
            var items = new List<Field>();

            // Without a parent or a repeat group the list is empty. Every sibling is cast to
            // Field, so the parent's children must all be fields.
            if (Parent != null && !String.IsNullOrEmpty(RepeatGroup))
            {
                foreach (var node in Parent.ChildParts)
                {
                    if (((Field)node).RepeatGroup == RepeatGroup)
                    {
                        // The current field is recognised by its LocationCode, not by reference.
                        if (!excludeCurrent || node.LocationCode != LocationCode)
                        {
                            items.Add((Field)node);
                        }
                    }
                }
            }
            return items;
        }

        public ICollection<IHL7Field> GetRelatedRepeatFields()
        {
            return GetRelatedRepeatFields(false);
        }

        public ICollection<IHL7Field> GetRelatedRepeatFields(bool excludeCurrent)
        {
            
            return new System.Collections.ObjectModel.Collection<IHL7Field>(GetRelatedRepeatField(excludeCurrent).ToArray<IHL7Field>());
        }

        public override string ToString()
        {
            var returnValue = "";
            // Rebuilds the text from the children, recursing into components that have
            // sub-components, and adds a separator after each one.
            if (Components != null && Components.Count > 0)
            {
                foreach (var component in this.ChildParts)
                {
                    if (component.HasChildren)
                    {
                        returnValue += component.ToString() + Message.ComponentSeperator;
                    }
                    else
                    {
                        returnValue += component.Text + Message.ComponentSeperator;
                    }
                }
            }
            else
            {
                returnValue = this.Text;
            }

            if (returnValue.EndsWith(Message.ComponentSeperator))
            {
                // Drops the one trailing separator. With ^ as separator, parts "A" and "" build
                // "A^^", which becomes "A^".
                returnValue = returnValue.Substring(0, returnValue.Length - 1);
            }
            return returnValue;
        }

        public IHL7Components GetComponents()
        {
            Load();
            // Order follows the dictionary's enumeration of Components.
            return new Components(this.Components.Values.ToList<IHL7Component>());
        }
        public void SetTextEncoded(string text)
        {
            ((IHL7Part)this).SetText(Helpers.HL7Encode(text));
        }

        void IHL7Part.SetText(string text)
        {
            // The field's own text is set before the parent rebuilds its text.
            SetTextQuietly(text);

            RebuildParentTextQuietly();

        }

        public string GetComponentValue(int componentLocation)
        {
            var component = GetComponent(componentLocation);
            if (component != null)
                return component.Text;
            // A field with no components answers component 1 with its whole text, so "ABC" gives
            // "ABC" for 1 and "" for 2.
            if (componentLocation == 1)
                return this.Text;
            return "";
        }
        public string GetSubComponentValue(int componentLocation, int subComponentLocation)
        {
            var component = GetComponent(componentLocation);
            if (component != null)
                return component.GetSubComponentValue(subComponentLocation);

            // Same fallback as GetComponentValue: a field without components returns its full text
            // for component 1, whatever sub-component is asked for.
            if (componentLocation == 1)
                return this.Text;

            return "";
        }

    }

    /// <summary>
    /// Supplies the debugger view of a Field: text, location code, repeat flag and components.
    /// </summary>
    public class FieldDebuggingProxy
    {
        /// <summary>
        /// Hidden so the debugger shows only the proxy's own properties, not the wrapped field.
        /// </summary>
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        public Field BaseType { get; set; }
        public FieldDebuggingProxy(Field basetype)
        {
            BaseType = basetype;
        }
        public string Text { get { return BaseType.Text; } }
        public string LocationCode { get { return BaseType.LocationCode; } }
        public bool IsFieldRepeated { get { return BaseType.IsFieldRepeated; } }
        /// <summary>
        /// Calls GetComponents(), which loads the field's children when the debugger first expands
        /// it.
        /// </summary>
        public ICollection<IHL7Component> DebugHelperComponents { get { return BaseType.GetComponents(); } }
    }
}
