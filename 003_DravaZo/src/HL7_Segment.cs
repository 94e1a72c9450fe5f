using DravaZo.Integrations;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace DravaZo
{
    [DebuggerDisplay("{DebuggerDisplay,nq}")]
    [DebuggerTypeProxy(typeof(SegmentDebuggingProxy) )]
    public class Segment : BasePart, IHL7Segment {

        private string DebuggerDisplay
        {
            get
            {
                var header = GetPath();
                var desc = "";
                var padding = "                                                            ";
                // pad the path so that the text lines up in the debugger
                return header + "(" + (desc + ") " + padding).Substring(0, 60 - (int) (((header.Length + desc.Length) * 0.9))) + "  " + Text;
            }
        }


       

		/// <summary>
		/// Reloads this Segment / Field / Component
		/// Reparses and rebuilds any child properties of this object based on the text of this particular object.  Any properties
		/// or child properties currently reachable from this object will change.
		/// </summary>
		public override void Reload()
		{
			// The header is refreshed before the base reload, because field splitting reads Header
			// to handle MSH, FHS and BHS.
			GetHeader();
			base.Reload();
		}

        public Segment( string text, BasePart? parent, string locationCode, int documentLocation, int index, int firstNonSpaceCharacter) : base
            (text, parent, locationCode, index, documentLocation )
        {
            FirstNonSpaceCharacter = firstNonSpaceCharacter;
        }

        /// <summary>
        /// Where the first non space character is on this line.
        /// </summary>
        public int FirstNonSpaceCharacter { get;  set; }
		#region Fields

        /// <summary>
        /// The fields in this particular segment
        /// </summary>
        public ObservableCollection<Field> Fields { get; private set; }

        /// <summary>
        /// Gets the current field for this segment.
        /// </summary>
        public Field? CurrentField => (Field?)CurrentChildPart;

        /// <summary>
        /// Gets the current field path, for example PID-5.1
        /// </summary>
        /// <returns></returns>
        public override string GetCurrentPath()
		{
			if (CurrentChildPart != null)
			{
				var fieldLocation = CurrentChildPart.GetCurrentPath();
				// The hyphen is left out when the field has no path of its own, so the result is
				// "PID" rather than "PID-".
				return LocationCode + (String.IsNullOrWhiteSpace(fieldLocation) ? "" : "-" + fieldLocation);
			}
			else
			{
				return LocationCode;
			}
		}
		/// <summary>
		/// Returns the segment header. For example, PID
		/// </summary>
		/// <returns></returns>
		public override string GetDescriptionName()
		{
			return Header;
		}


        #endregion

        #region segment headers

        string header;

        /// <summary>
        /// Returns the segment header.  E.G PID
        /// </summary>
        public string Header
        {
            get
            {
                if (header == null)
                {
                    GetHeader();
                }
                return header;
            }
        }



        string GetHeader()
        {
            header = GetHeader(Text);
            return header;
        }

        /// <summary>
        /// Returns the segment header.  E.G PID from "PID|abc|def||more|notes"
        /// </summary>
        public static string GetHeader(string text)
        {
            // Text shorter than 3 characters after trimming gives "", which matches no special
            // segment header.
            text = text.Trim();
            if (!(string.IsNullOrWhiteSpace(text)) && text.Length >= 3)
                return text.Substring(0, 3).ToUpper();
            else
                return "";
        }


        /// <summary>
        /// Returns the text of the part specified in the path
        /// For example, PID-5.1
        /// </summary>
        /// <param name="path">The path to the part that you want.  E.G. PID-5.1</param>
        /// <returns></returns>
        public string GetPartText(PathSplitter path)
				{
					var part = GetPart(path);
					if (part != null)
					{
						part.Load();
						// When the path stops at a field that has components, the text of the
						// first component, or of its first subcomponent, is returned instead of
						// the whole field.
						if (part.ChildParts != null && part.ChildParts.Count > 0)
						{
							part = part.ChildParts[0];
							if (part.ChildParts != null && part.ChildParts.Count > 0)
								part = part.ChildParts[0];
						}

						if (part != null)
						{
							return part.Text;
						}
					}

					return "";

				}

        /// <summary>
        /// Returns the text of the field specified.
        /// Escapes special chars to go in HTML.
        /// </summary>
        /// <param name="field">The field location.</param>
        /// <returns></returns>
        public string GetPartNiceText(int field)
        {
            // LocationCode is passed as the segment name, so the path is built from this segment's
            // own location code.
            var path = new PathSplitter(LocationCode, field);
            return System.Security.SecurityElement.Escape(GetPartText(path).Trim());
        }
        /// <summary>
        /// Returns the text of the component specified.
        /// Escapes special chars to go in HTML.
        /// </summary>
        /// <param name="field">The field location.</param>
        /// <param name="component">The component number.</param>
        /// <returns></returns>
        public string GetPartNiceText(int field, int component)
        {
            var path = new PathSplitter(LocationCode, field, component);
            return System.Security.SecurityElement.Escape(GetPartText(path).Trim());
        }
        /// <summary>
        /// Returns the text of the part specified in the path
        /// Escapes special chars to go in HTML.
        /// For example, PID-5.1
        /// </summary>
        /// <param name="path">The path to the HL7 Part that you want.  E.G. PID-5.1</param>
        /// <returns></returns>
        public string GetPartNiceText(PathSplitter path)
				{
					return System.Security.SecurityElement.Escape(GetPartText(path).Trim());
				}

				/// <summary>
				/// Gets the current fields location code.
				/// </summary>
				/// <returns></returns>
				internal string GetCurrentLocationCode()
				{
					return Header + (CurrentField != null ? "." + CurrentField.LocationCode : "");
				}

				#endregion

				#region Fields
        /// <summary>
        /// Splits the hl7 message into the individual fields
        /// For another view, see <see cref="SplitSegmentIntoFields(string)"/>
        /// </summary>
        /// <param name="segment"></param>
        /// <returns></returns>
        public ObservableCollection<Field> GetFields(Segment segment)
        {
            return GetFields(segment.Text);
        }

				/// <summary>
				/// Splits the hl7 message into the individual fields
				/// For another view, see <see cref="SplitSegmentIntoFields(string)"/>
				/// </summary>
				/// <param name="text"></param>
				/// <returns></returns>
				public ObservableCollection<Field> GetFields(string text)
				{
					var textFields = SplitSegmentIntoFields(text);

					ObservableCollection<Field> fields = new ObservableCollection<Field>();

					int fieldIndex = 0;

					// MSH, FHS and BHS are special segments - the field seperator after the header is itself the first field,
					// so it is inserted into the list of fields
					if (Header == "MSH" || Header == "FHS" || Header == "BHS")
					{
						var temp = textFields.ToList();
						// The separator is inserted at position 1. Without it, MSH-1 would be
						// missing and every later field number would shift down by one.
						temp.Insert(1, this.Message.FieldSeperator);
						textFields = temp.ToArray();
					}
                    var location = 0;
                    var num = 0;

					foreach (var textField in textFields)
					{
						var fieldRepeatIndex = 0;

                        num++;
						string[] textRepeats = SplitFieldsIntoRepeatFields(textField);
						// MSH-2 holds the encoding characters, which include the repeat separator.
						// It is kept whole so that character is not read as a repeat.
						if (fieldIndex == 2 && (Header == "MSH" || Header == "FHS" || Header == "BHS"))
						{
							textRepeats = new [] { textField };
						}

						foreach (var textRepeat in textRepeats)
						{
							fieldRepeatIndex++;
							var fieldRepeatLocation = "";
							if (fieldRepeatIndex > 1)
							{
								fieldRepeatLocation = "[" + fieldRepeatIndex + "]";
								// fieldIndex is held back so every repeat shares the field number,
								// which is incremented again after each repeat. For A~B in field 3
								// this gives "3" and "3[2]".
								fieldIndex--;

							}
							// Index 0 is the segment header and gets an empty location code.
							var locationCode = (fieldIndex == 0 ? "" : fieldIndex.ToString()) + fieldRepeatLocation;
							if (fieldIndex == 1)
							{
								if (Header == "MSH" || Header == "FHS" || Header == "BHS")
								{
									// For MSH the separator field is inserted rather than read
									// from the text, so the running offset is pulled back to stay
									// aligned with the real characters.
									location -= 2;
								}
							}
							var field = new Field(textRepeat, this, locationCode, fieldIndex - 1, location);
                            field.RepeatGroup = num.ToString();
							if (textRepeats.Length > 1)
								field.IsFieldRepeated = true;
							fields.Add(field);
							fieldIndex++;

                            // One is added for the separator that follows each repeat.
                            location += textRepeat.Length + 1;
                        }

						// A field with no repeats produced no Field object, but its characters and
						// separator still have to be counted in the offset.
						if (fieldRepeatIndex == 0) // skipping the empty fields
						{
							location += textField.Length + 1; // don't forget to increment the location counter by the one char for the field seperator
						}
					}

					return fields;
				}

        /// <summary>
        /// Splits the raw text of a segment into fields, using the field seperator.
        /// For another view, see <see cref="GetFields(Segment)"/>
        /// </summary>
        /// <param name="text"></param>
        /// <returns></returns>
        public string[] SplitSegmentIntoFields(string text)
				{
					return Split(text, Message.FieldSeperator);
				}

        /// <summary>
        /// splits a field into repeats.
        /// </summary>
        /// <example>inputting A~B~C will return [A, B, C]</example>
        /// <param name="text"></param>
        /// <returns></returns>
        public string[] SplitFieldsIntoRepeatFields(string text)
				{
					return Split(text, Message.FieldRepeatSeperator);
				}

				#region Gets relevant fields

				/// <summary>
				/// Returns the field that matches this path, for example PID-5.2
				/// All other elements in the path, such as the component and sub component, are ignored, and this method only returns
				/// a field based on the field and field repeat index.  Use <see cref="GetPartText(PathSplitter)"/> or <see cref="GetPart(PathSplitter)"/> instead
				/// and supply your *complete* path, it will then throw it at the appropriate child part to have it try to find it.
				/// </summary>
				/// <param name="path"></param>
				/// <returns></returns>
				public BasePart? GetField(PathSplitter path)
				{
					//can't simply filter, else a field repeat index of [1] will not search for "5", it'll search for "5[1]"
					var key = path.FieldRepeatIndex == "[0]" || path.FieldRepeatIndex == "[1]" ? path.Field : path.Field + path.FieldRepeatIndex;
					return Fields.Where(p => p.LocationCode == key).FirstOrDefault();
				}
     

				/// <summary>
				/// Gets a specific field based on the field location
				/// </summary>
				/// <param name="field">Field location</param>
				public BasePart? GetPart(int field)
				{

					var path = new PathSplitter(LocationCode, field);

					return GetPart(path);
				}

				/// <summary>
				/// Gets a specific field/component based on the field location and component number
				/// </summary>
				/// <param name="field">Field location</param>
				/// <param name="component">Component number</param>
				public BasePart? GetPart(int field, int component)
				{

					var path = new PathSplitter(LocationCode, field, component);

					return GetPart(path);
				}

			
				/// <summary>
				/// Returns a specific Field, Component, or SubComponent based on the path supplied, for example PID-5.1
				/// </summary>
				/// <param name="path"></param>
				/// <returns></returns>
				public override BasePart? GetPart(PathSplitter path)
				{
					// must *always* call load before calling GetPart, as some children (such as Segment) and Message require loading.
					Load();

					if (!String.IsNullOrEmpty(path.Field))
					{
						BasePart? field = GetField(path);

						if (path.PathTerminationPoint == PathTypes.Field || path.PathTerminationPoint == PathTypes.FieldRepeatIndex)
						{
							return field;
						}
						else if (field != null)
						{
							var component = field.GetPart(path);
							if (component != null)
							{
								return component;
							}
							else
							{
								// A field with no components can still be addressed as component
								// 1, or subcomponent 1.1. In that case the field itself is
								// returned.
								if (path.PathTerminationPoint == PathTypes.Component && path.Component == "1")
								{
									return field;
								}
								if (path.PathTerminationPoint == PathTypes.SubComponent && path.Component == "1" && path.SubComponent == "1")
								{
									return field;
								}

							}
						}
					}
					return null;
				}
				#endregion
				#endregion
				
				/// <summary>
				/// Sets the current location in the HL7 Message to the location described in the Path
				/// </summary>
				/// <param name="path"></param>
				/// <returns></returns>
				public override PositionInTheDocument? SetCurrentPath(PathSplitter path)
				{
					// must *always* call load before calling GetPart, as some children (such as Segment) and Message require loading.
					Load();

					if (!String.IsNullOrEmpty(path.Field))
					{
						var field = (Field?)GetField(path);
						if (field != null)
						{
							CurrentChildPart = field;
							var position = CurrentChildPart.SetCurrentPath(path);
							if (position != null)
                            {
								// The child gives a start relative to its field. The field's first
								// character offset turns it into a start within the document.
								position.Start += CurrentField.LocationOfFirstCharacter;
								return position;
                            } else
                            {
								return new PositionInTheDocument(CurrentField.LocationOfFirstCharacter, CurrentField.Text.Length);
                            }

						}
					}

					return null;
				}

				/// <summary>
				/// Rebuilds the text of the segment from its fields.
				/// </summary>
				/// <returns></returns>
				public override string ToString()
				{
					var swt = "";
					if (Fields != null)
					{
						foreach (Field field in Fields)
						{
							// The MSH separator field was inserted during splitting. It is skipped
							// here so it is not written twice.
							if (field.Text == Message.FieldSeperator)
								continue;

							if (field.IsRepeatField)
							{
								// The trailing field separator is removed so the repeat joins the
								// previous occurrence with the repeat separator.
								if (field.HasChildren)
									swt = swt.Substring(0, swt.Length - 1) + Message.FieldRepeatSeperator + field.ToString() + Message.FieldSeperator;
								else
									swt = swt.Substring(0, swt.Length - 1) + Message.FieldRepeatSeperator + field.Text + Message.FieldSeperator;
							}
							else
							{
								if (field.HasChildren)
									swt += field.ToString() + Message.FieldSeperator;
								else
									swt += field.Text + Message.FieldSeperator;
							}
						}
					}
					else
					{
						return Text;
					}

					// strip the trailing field seperator
					if (swt.EndsWith(Message.FieldSeperator) && swt.Length > 4)
					{
						swt = swt.Substring(0, swt.Length - 1);
					}
					return swt;
				}

				/// <summary>
				/// Checks if this segment is the MSH message header.
				/// </summary>
				public bool IsHeader
				{
					get
					{
						var hdr = Header;
						return hdr == "MSH";
					}
				}

        ObservableCollection<BasePart> allChildParts = new ObservableCollection<BasePart>();
        public ObservableCollection<BasePart> CurrentAllChildParts
        {
            get
            {
                // Returns the list as last filled by AllChildParts, without refreshing it.
                return allChildParts;
            }
        }

        /// <summary>
        /// All the fields, components and subcomponents of this segment in a single list.
        /// </summary>
        public ObservableCollection<BasePart> AllChildParts
				{
					get
					{
						var includeEmptyParts = true;
						// The same collection is cleared and refilled on each read, so anyone
						// holding it sees it change.
						allChildParts.Clear();
						if (ChildParts != null)
						{
							foreach (var fieldPart in ChildParts)
							{
								if (fieldPart != null)
								{
									// Fields with a negative Index are skipped. The header, at
									// fieldIndex 0, is created with Index -1.
									if (fieldPart.Index > -1)
									{
										if (includeEmptyParts || !String.IsNullOrEmpty(fieldPart.Text))
											allChildParts.Add(fieldPart);

										fieldPart.Load();
										if (fieldPart.ChildParts != null)
										{
											foreach (var component in fieldPart.ChildParts)
											{
												if (includeEmptyParts || !String.IsNullOrEmpty(component.Text))
													allChildParts.Add(component);

												component.Load();
												if (component.ChildParts != null)
												{
													foreach (var subcomponent in component.ChildParts)
													{
														if (includeEmptyParts || !String.IsNullOrEmpty(subcomponent.Text))
															allChildParts.Add(subcomponent);
													}
												}

											}
										}
									}
								}
							}
						}
						return allChildParts;
					}
				}



        public IHL7Fields GetFields()
        {
            Load();
            return new Fields(Fields);
        }

        public IHL7Field? GetField(int fieldLocation)
        {
            var s = DebuggerDisplay;
            Load();
            // Repeats after the first have codes like "5[2]", so this only ever finds the first
            // occurrence.
            return Fields.Where(p => p.LocationCode == fieldLocation.ToString()).FirstOrDefault();
        }

        public IHL7Field? GetField(int fieldLocation, int repeatIndex)
        {
            Load();
            var result = fieldLocation.ToString();
            // A repeat index of 1 or less means the first occurrence, which has no bracketed
            // suffix.
            if (repeatIndex > 1)
            {
                result += ("[" + repeatIndex + "]");
            }

            return GetField(result);
        }

        public IHL7Field? GetField(string locationCode)
        {
            Load();
            return Fields.Where(p => p.LocationCode == locationCode).FirstOrDefault();
        }

        void IHL7Part.SetText(string text ) 
        {
            // SetTextQuietly and RebuildParentTextQuietly avoid a full reparse of the message
            SetTextQuietly(text);
            RebuildParentTextQuietly();
            Reload();
        }

        public string GetFieldValue(int fieldLocation)
        {
            var result = GetField(fieldLocation);
            if (result != null)
            {
                return ((IHL7Part)result).Text;
            }
            return "";
        }

        public string GetFieldValue(int fieldLocation, int repeatIndex)
        {
            var result = GetField(fieldLocation, repeatIndex);
            if (result != null)
            {
                return ((IHL7Part)result).Text;
            }
            return "";
        }

        public string GetComponentValue(int fieldLocation, int componentLocation)
        {
            var result = GetField(fieldLocation);
            if (result != null)
            {
                return result.GetComponentValue(componentLocation);
            }
            return "";
        }

        public string GetComponentValue(int fieldLocation, int fieldRepeatIndex, int componentLocation)
        {
            var result = GetField(fieldLocation, fieldRepeatIndex);
            if (result != null)
            {
                return result.GetComponentValue(componentLocation);
            }
            return "";
        }

        public string GetSubComponentValue(int fieldLocation, int componentLocation, int subComponentLocation)
        {
            var result = GetField(fieldLocation);
            if (result != null)
            {
                return result.GetSubComponentValue(componentLocation, subComponentLocation);
            }
            return "";
        }

        public string GetSubComponentValue(int fieldLocation, int fieldRepeatIndex, int componentLocation, int subComponentLocation)
        {
            var result = GetField(fieldLocation, fieldRepeatIndex);
            if (result != null)
            {
                return result.GetSubComponentValue(componentLocation, subComponentLocation);
            }
            return "";
        }

        protected override void OnChildPartsChanged()
        {
            // ignore - Segment handles Fields
        }

        protected override void LoadChildParts()
        {
            Fields = GetFields(this);
            // ChildParts holds the same Field objects as Fields, so the two stay in step after
            // each load.
            ChildParts = Enumerable.Cast<BasePart>(Fields).ToList();
        }
    }


    /// <summary>
    /// If you hover over a Segment while running in debug, this controls the debugvisualizer and what you'll see.  A simple
    /// one - the canonical text and the location code.
    /// </summary>
    public class SegmentDebuggingProxy
    {

        public SegmentDebuggingProxy(Segment basetype)
        {
            BaseType = basetype;
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public Segment BaseType { get; set; }

        public string Text => BaseType.Text;
        public string LocationCode => BaseType.LocationCode;

        public string Header => BaseType.Header;
        public ICollection<IHL7Field> DebugHelperFields => BaseType.GetFields();
    }
}
