using System;
using System.Diagnostics.CodeAnalysis;
namespace DravaZo
{
	/// <summary>
	/// A class for parsing a path to a component within a field, or segment within a message
	/// <see cref="PathTypes"/>
	/// </summary>
	[Serializable]
	public class PathSplitter
	{
		
		/// <summary>
		/// Splits a path into it's segment, field, component, and sub component, if any.
		/// <see cref="IsValid"/>
		/// <see cref="InvalidReason"/>
		/// <see cref="PathTerminationPoint"/>
		/// <see cref="SegmentIndex"/>
		/// <see cref="SegmentIndexInt"/>
		/// <see cref="FieldRepeatIndex"/>
		/// <see cref="FieldRepeatIndexInt"/>
		/// For HL7 Paths that are malformed, InvalidReason will provide a human readable reason
		/// @param path a path, for example OBX[3]-5.1
		/// </summary>
		public PathSplitter( string path)
		{
            OriginalPath = path;
            IsValid = true;
			// IsValid must be set to true before SplitInternal runs, because the property setters
			// called during splitting only ever set it to false.
			PathTerminationPoint = SplitInternal( path);
		}

		/// <summary>
		/// Splits a path into it's segment, field, component, and sub component, if any.
		/// <see cref="IsValid"/>
		/// <see cref="InvalidReason"/>
		/// <see cref="PathTerminationPoint"/>
		/// <see cref="SegmentIndex"/>
		/// <see cref="SegmentIndexInt"/>
		/// <see cref="FieldRepeatIndex"/>
		/// <see cref="FieldRepeatIndexInt"/>
		/// For HL7 Paths that are malformed, InvalidReason will provide a human readable reason
		/// @param path a path, for example OBX[3]-5.1
		/// returnWholeSegments: if set to true, a path of "PID" would return the whole segment of PID, also PID[1] would return the whole segment,
		/// also the index of PID could also be something other than 1.  Use this if you want to move the current slection around
		/// </summary>
		public PathSplitter( String path, bool returnWholeSegments)
		{
			OriginalPath = path;
            IsValid = true;
            // Must be assigned before SplitInternal, which reads it to decide whether a bare three
            // letter path like "PID" is complete or still needs a field.
            ReturnWholeSegments = returnWholeSegments;
			PathTerminationPoint = SplitInternal( path);
		}

		/// <summary>
		/// Split into segment.
		/// </summary>
		/// <param name="segment"></param>
        public PathSplitter( SegmentsEnum segment)
		{
			// Only sets Segment, so SegmentIndex stays null and SegmentIndexInt reports 1.
			this.Segment = Enum.GetName( typeof(SegmentsEnum), segment);
			PathTerminationPoint = PathTypes.Segment;
            IsValid = true;
		}

        /// <summary>
        /// Split into field
        /// </summary>
        /// <param name="segment"></param>
        /// <param name="field"></param>
		public PathSplitter( String segment, int field): this(segment, true)
		{
			// The int is converted to text and passes through the Field setter, so a negative
			// number fails the IsNumeric check and marks the path invalid.
			ReturnWholeSegments = false;
			this.Field = field.ToString();
			PathTerminationPoint = PathTypes.Field;
		}

        /// <summary>
        /// Split into field
        /// </summary>
        /// <param name="segment"></param>
        /// <param name="field"></param>
        public PathSplitter(SegmentsEnum segment, int field) : this( segment)
		{
			this.Field = field.ToString();
			PathTerminationPoint = PathTypes.Field;
		}

        /// <summary>
        /// Split into component
        /// </summary>
        /// <param name="segment"></param>
        /// <param name="field"></param>
        /// <param name="component"></param>
		public PathSplitter( SegmentsEnum segment, int field, int component): this( segment, field)
		{
			this.Component = component.ToString();
			PathTerminationPoint = PathTypes.Component;
		}

        /// <summary>
        /// Split into component
        /// </summary>
        /// <param name="segment"></param>
        /// <param name="field"></param>
        /// <param name="component"></param>
		public PathSplitter( String segment, int field, int component): this(segment, field)
		{
			this.Component = component.ToString();
			PathTerminationPoint = PathTypes.Component;
		}

        /// <summary>
        /// Split into sub component
        /// </summary>
        /// <param name="segment"></param>
        /// <param name="field"></param>
        /// <param name="component"></param>
        /// <param name="subComponent"></param>
		public PathSplitter( SegmentsEnum segment, int field, int component, int subComponent):this(segment, field, component)
		{
			this.SubComponent = subComponent.ToString();
			PathTerminationPoint = PathTypes.SubComponent;
		}

        /// <summary>
        /// Split into sub component
        /// </summary>
        /// <param name="segment"></param>
        /// <param name="field"></param>
        /// <param name="component"></param>
        /// <param name="subComponent"></param>
		public PathSplitter( String segment, int field, int component, int subComponent):this(segment, field, component)
		{
			this.SubComponent = subComponent.ToString();
			PathTerminationPoint = PathTypes.SubComponent;
		}

        /// <summary>
        /// The path being passed in for parsing.
        /// like "PID" or "NTE-4.1", or "OBR[3]-5[2].1.1"
        /// </summary>
        public string OriginalPath { get; private set; }

		/// <summary>
		/// One of the PathTypes values
		/// </summary>
		public PathTypes PathTerminationPoint { get; set; }

		/// <summary>
		/// if set to true, a path of "PID" would return the whole segment of PID, also PID[1] would return the whole segment,
		/// also the index of PID could also be something other than 1.  Use this if you want to move the current slection around
		/// </summary>
		public bool ReturnWholeSegments { get; set; }

		/// <summary>
		/// if true, then this HL7 path is valid.  For example, OBX-a is not, as the field must be a number
		/// when this is not valid, the InvalidReason will contain why
		/// </summary>
		[System.ComponentModel.DefaultValue(true)]
		public bool IsValid { get; set; }

		/// <summary>
		/// True when the path is invalid because it is malformed, rather than just incomplete.
		/// </summary>
		public bool IsInvalidBecauseOfError { get; set; }

		/// <summary>
		/// A human readable reason as to why this is not a valid
		/// HL7 path.
		/// For example: PID[3]-A was originally provided, the
		/// invalid reason would be "The Field must be a number".
		/// </summary>
		public string InvalidReason { get; set; }

		/// <summary>
		/// Splits a path into it's segment, field, component, and sub component, if any.
		/// <see cref="IsValid"/>
		/// <see cref="InvalidReason"/>
		/// <see cref="SegmentIndex"/>
		/// <see cref="SegmentIndexInt"/>
		/// <see cref="FieldRepeatIndex"/>
		/// <see cref="FieldRepeatIndexInt"/>
		/// For HL7 Paths that are malformed, InvalidReason will provide a human readable reason
		/// @param path a path, for example OBX[3]-5.1
		/// </summary>
		public void Split(String path)
		{
			// Clears Segment, SegmentIndex, Field, Component and SubComponent first, so values
			// from an earlier path do not remain when the new path stops sooner.
			Segment = null;
			segmentIndex = null;
			fieldRepeatIndex = null;
			field = null;
			component = null;
			subComponent = null;
			PathTerminationPoint = SplitInternal(path);
		}

		/// <summary>
		/// Splits a path into it's segment, field, component, and sub component, if any.
		/// <see cref="IsValid"/>
		/// <see cref="InvalidReason"/>
		/// <see cref="SegmentIndex"/>
		/// <see cref="SegmentIndexInt"/>
		/// <see cref="FieldRepeatIndex"/>
		/// <see cref="FieldRepeatIndexInt"/>
		/// For HL7 Paths that are malformed, InvalidReason will provide a human readable reason
		/// @param path a path, for example OBX[3]-5.1
		/// </summary>
		private PathTypes SplitInternal( string path)
		{
            // All three validity flags are reset first, so a path parsed again through Split is
            // judged only on its own text.
            IsInvalidBecauseOfError = false;
			IsValid = true;
            InvalidReason = "";
            if (ReturnWholeSegments)
            {
                // With whole segments a three letter path such as "PID" is already complete, so
                // only paths under 3 characters are too short here.
                if (path.Length < 3)
                {
                    IsValid = false;
                    InvalidReason = "The path '" + OriginalPath + "' is too short.  A valid HL7 path looks like PID-5.2 or with repeated segments and fields like OBX[3]-5[2].1.1";
                    IsInvalidBecauseOfError = true;
                }
            } else /* not return whole segments */
            {
                // Without whole segments at least four characters are needed, for example "PID-"
                // or "PID.".
                if (path.Length < 4)
                {
                    IsValid = false;
                    InvalidReason = "The path '" + OriginalPath + "' is too short.  A valid HL7 path looks like PID-5.2 or with repeated segments and fields like OBX[3]-5[2].1.1";
                    IsInvalidBecauseOfError = true;
                }
            }


            // The fourth character must be '-', '.' or '['. For "PIDX-5" this fails and the path
            // ends at the segment.
            if (path.Length > 3 && path.Substring(3, 1) != "-" && path.Substring(3, 1) != "." && path.Substring(3, 1) != "[")
			{
				IsValid = false;
                InvalidReason = "The path '" + OriginalPath + "' must include a three letter code, then be followed by either a - or a [.  A valid HL7 path looks like PID-5.2 or with repeated segments and fields like OBX[3]-5[2].1.1";
                IsInvalidBecauseOfError = true;
                return PathTypes.Segment;
			}

			// Checked again because the length checks above only record the reason and do not
			// return.
			if (path.Length < 3)
			{
				IsValid = false;
				InvalidReason = "The path '" + OriginalPath + "' is too short.  A valid HL7 path looks like PID-5.2 or with repeated segments and fields like OBX[3]-5[2].1.1";
                IsInvalidBecauseOfError = true;
                return PathTypes.None;
			}

			// The segment code is always upper-cased, so "pid-5" and "PID-5" give the same
			// Segment.
			Segment = path.Substring( 0, 3).ToUpper();

            if (ReturnWholeSegments) {
                if (path.Length == 3)
                    return PathTypes.Segment;
            }
            else
            {
                // A bare "PID" in this mode is reported as waiting for the hyphen, not as a
                // finished segment, which suits partially typed input.
                if (path.Length == 3)
                    return PathTypes.Hyphen;
            }

            var dotIndex = 3;
			if (path.Substring( 3, 1) == "[")
			{
                // ok, we have a Segment with an index
				dotIndex = path.IndexOf( "]", 4);
                // A value below 4 means no closing bracket was found. The rest of the text is
                // stored as SegmentIndex so the caller can show what was typed.
                if (dotIndex < 4)
				{
					IsValid = false;
					InvalidReason = "Segment Index not complete for path '" + OriginalPath + "'";
					SegmentIndex = path.Substring(3);
					return PathTypes.SegmentIndex;
				}
                // For "OBX[3]-5" the closing bracket is at 5, so Substring(3, 3) keeps "[3]" with
                // its brackets. The SegmentIndex setter then checks the number between them.
                SegmentIndex = path.Substring(3, dotIndex - 2);
                // dotIndex now points at the character after ']', where a '-' is expected.
                dotIndex++;
                if (path.Length == dotIndex)
				    return PathTypes.SegmentIndex;
			}

			if (path.Length == dotIndex)
			{
                // we have "OBX[2]" or "OBX"
				return PathTypes.Hyphen;
			}

            // accept OBX[3].2 or OBX.2 as OBX[3]-2 or OBX-2, and recover
            if (path.Length > dotIndex && path.Substring(dotIndex, 1) == "." )
            {
                // Rewrites "OBX.2" as "OBX-2" so the checks below only have to handle a hyphen.
                // OriginalPath keeps what the caller typed.
                path = path.Substring(0, dotIndex) + "-" + (path.Length > dotIndex + 1 ? path.Substring(dotIndex + 1) : "");
            }

            if (path.Length > dotIndex && path.Substring(dotIndex, 1) != "-" )
			{
				IsValid = false;
				InvalidReason = "A '-' must follow the Segment index for path '" + OriginalPath + "'";
                IsInvalidBecauseOfError = true;
                return PathTypes.Hyphen;
			}


			// "OBX[3]-" counts as incomplete rather than an error, so IsInvalidBecauseOfError
			// stays false.
			if (path.Length == dotIndex+1)
			{
                // OBX[3]-
                IsValid = false;
				InvalidReason = "A Field must be provided after the '-' for path '" + OriginalPath + "'";
                return PathTypes.Field;
			}

            dotIndex++;
            var previousIndex = dotIndex;
            // The field ends at the next '.' or '['. For "PID-5[2].1" previousIndex is 4 and the
            // match is at 5, giving Field "5".
            dotIndex = path.IndexOfAny(".[".ToCharArray(), previousIndex);
			if (dotIndex == -1)
			{
				Field = path.Substring(previousIndex);
				return PathTypes.Field;
			}
            
			Field = path.Substring(  previousIndex, dotIndex - previousIndex);

			if (path.Substring(dotIndex, 1) == "[")
			{
                previousIndex = dotIndex;
                dotIndex = path.IndexOf("]", dotIndex + 1 );
                // -1 means the field repeat index has no ']'.
                if (dotIndex < (previousIndex + 1))
                {
                    IsValid = false;
                    InvalidReason = "Field Repeat Index not complete for path '" + OriginalPath + "'";
                    FieldRepeatIndex = path.Substring(previousIndex);
                    return PathTypes.FieldRepeatIndex;
                }
                // Keeps the brackets. For "PID-5[2].1" the range is 5 to 7, giving "[2]".
                FieldRepeatIndex = path.Substring(previousIndex, dotIndex - previousIndex + 1);
                dotIndex++;

				if (path.Length == dotIndex)
				{
                    if (String.IsNullOrEmpty(FieldRepeatIndex))
                        return PathTypes.Field;

					return PathTypes.FieldRepeatIndex;
				}
			}

			// Throws ArgumentOutOfRangeException when dotIndex is -1 or past the end of the text.
			if (path.Substring(dotIndex, 1) == ".")
			{
                previousIndex = dotIndex;
                // A second '.' separates the component from the subcomponent. With no second '.',
                // the rest of the text is the component.
                dotIndex = path.IndexOf(".", dotIndex + 1);
                if (dotIndex < (previousIndex + 1))
                {
                    Component = path.Substring(previousIndex + 1);
                    // "PID-5." leaves the component empty, which is incomplete, not malformed, so
                    // IsInvalidBecauseOfError is not set.
                    if (Component == "")
                    {
                        InvalidReason = "A Component must be provided after the '.' for path '" + OriginalPath + "'.";
                        IsValid = false;
                    }

                    return PathTypes.Component;
                }
                dotIndex++;
                // For "PID-5.1.2" previousIndex is 5 and the second '.' is at 7. After the
                // increment dotIndex is 8, and Substring(6, 1) gives "1".
                Component = path.Substring(previousIndex + 1, dotIndex - previousIndex - 2);
                // dotIndex - 1 now marks the first character after the second '.'.
                dotIndex++;
	        }
			else
			{
				IsValid = false;
                IsInvalidBecauseOfError = true;
				InvalidReason = "A '.' must be provided after the Field index in order to represent a Component for path '" + OriginalPath + "'";
                return PathTypes.Dot;
			}

            // For "PID-5.1.2" dotIndex is 9, and Substring(8) gives SubComponent "2". For
            // "PID-5.1." nothing follows, so the path is incomplete.
            if (dotIndex - 1 < path.Length)
            {
                SubComponent = path.Substring(dotIndex - 1);
            }
            else
            {
                IsValid = false;
                InvalidReason = "A Sub Component must be provided after the '.' for path '" + OriginalPath + "'.";
            }

			return PathTypes.SubComponent;
		}

		string segmentIndex;
		string fieldRepeatIndex;
		string field;
		string component;
		string subComponent;


        /// <summary>
        /// The 3 letter segment type, for example OBX or MSH
        /// For OBX[2], the Segment = OBX and the SegmentIndex = [2]
        /// </summary>
		public String Segment { get; set; }

        /// <summary>
        /// OBX[3], segmentIndex = [3]
        /// </summary>
        public String SegmentIndex
        {
            get
            {
                return segmentIndex;
            }
            set
            {
                // Only values wrapped in brackets are checked. Anything else, such as the unclosed
                // text stored on a parse failure, is kept as given.
                if (value != null && value.StartsWith("[") && value.EndsWith("]"))
                {
                    if (value.Length < 3)
                    {
                        IsValid = false;
                        IsInvalidBecauseOfError = true;
                        InvalidReason = "No segment index value is provided between the []'s for path '" + OriginalPath + "'";
                    } else if (!IsNumeric(value.Substring(1, value.Length - 2)))
                    {
                        IsValid = false;
                        IsInvalidBecauseOfError = true;
                        InvalidReason = "The segment index must be a number for path '" + OriginalPath + "'";
                    }
                }
                // Stored even when it is invalid, so ToString can still rebuild what the user
                // entered.
                segmentIndex = value;                
            }
        }

        /// <summary>
        /// Returns the whole number of the index
        /// For example, for "OBX[4]", returns 4;
        /// If there is no segmentIndex (for example, "OBX" and not "OBX[4]"), then the driver
        /// will assume that the first segment should be used, and return 1 (for OBX[1])
        /// 
        /// This is a common usage, and allows the user to ignore things like OBX[1], and just 
        /// go with OBX-5.2 for example.
        /// 
        /// An index of 0 throws an exception, so SegmentIndexInt will never be zero.
        /// </summary>
        public int SegmentIndexInt
        {
            get
            {
                if (segmentIndex != null && segmentIndex.StartsWith("["))
                {
                    int i = 1;
                    // If TryParse fails, i becomes 0 and this throws. A non-numeric index
                    // therefore throws here instead of falling back to 1.
                    Int32.TryParse(segmentIndex.Trim('[', ']'), out i);
                    if (i == 0)
                    {
                        throw new Exception("HL7 paths are 1 based arrays.  You cannot have a path with an index of 0.  E.g PID[0] is invalid, but PID[1] is, and is probably what you are after.");
                    }
                    return i;                    
                } else
                    return 1;
            }

        }

        /// <summary>
        /// The field repeat index
        /// For example, PID-5[4].1.2 has a fieldRepeatIndex of [4]
        /// </summary>
        public String FieldRepeatIndex
        {
            get
            {
                return fieldRepeatIndex;
            }
            set
            {
                if (value != null && value.StartsWith("[") && value.EndsWith("]"))
                {
                    if (value.Length < 3)
                    {
                        IsValid = false;
                        IsInvalidBecauseOfError = true;
                        InvalidReason = "No field repeat index value is provided between the []'s for path '" + OriginalPath + "'";
                    } else if (!IsNumeric(value.Substring(1, value.Length - 2)))
                    {
                        IsValid = false;
                        IsInvalidBecauseOfError = true;
                        InvalidReason = "The field repeat index must be a number for path '" + OriginalPath + "'";
                    }
                }
                fieldRepeatIndex = value;                
            }
        }

        /// <summary>
        /// Compares two paths by field, then component, then sub component, as numbers
        /// </summary>
        /// <param name="path1"></param>
        /// <param name="path2"></param>
        /// <returns></returns>
        internal static int Compare(PathSplitter path1, PathSplitter path2)
        {
            int field1 = 0;
            int field2 = 0;
            // A field that is missing or not numeric compares as 0, so it sorts before every real
            // field number.
            Int32.TryParse(path1.Field, out field1);
            Int32.TryParse(path2.Field, out field2);
            var result = field1.CompareTo(field2);
            if (result == 0)
            {
                field1 = 0;
                field2 = 0;
                // Reads the private fields directly. This skips the getters, but the values are
                // the same.
                Int32.TryParse(path1.component, out field1);
                Int32.TryParse(path2.component, out field2);
                result = field1.CompareTo(field2);

                if (result == 0)
                {
                    field1 = 0;
                    field2 = 0;
                    Int32.TryParse(path1.subComponent, out field1);
                    Int32.TryParse(path2.subComponent, out field2);
                    result = field1.CompareTo(field2);
                }
            }

            return result;
        }

        /// <summary>
        /// Returns the whole number of the index
        /// For example, for "OBX[4]-5[2].1.1", returns 2;
        /// If there is no fieldRepeatIndex (for example, "OBX-5.2" and not "OBX-5[2].2"), then the driver
        /// will understand that the first element should be used, and return 1
        /// 
        /// This is a common usage, and allows the user to ignore things like OBX-5[1].2, and just 
        /// go with OBX-5.2 for example.
        /// 
        /// An index of 0 throws an exception, so FieldRepeatIndexInt will never be zero.
        /// </summary>
        /// <returns></returns>
        public int FieldRepeatIndexInt
        {
            get
            {
                if (fieldRepeatIndex != null && fieldRepeatIndex.StartsWith("["))
                {
                    int i = 1;
                    // Trim removes every '[' and ']' at either end, so "[2]" becomes "2". A failed
                    // parse gives 0, which throws below.
                    Int32.TryParse(fieldRepeatIndex.Trim('[', ']'), out i);
                    if (i == 0)
                    {
                        throw new Exception("HL7 paths are 1 based arrays.  You cannot have a path with an index of 0.  E.g PID-5[0] is invalid, but PID-5[1] is, and is probably what you are after.");
                    }
                    return i;
                } else
                    return 1;
            }
        }

        private bool IsNumeric(String number)
        {
            // A value counts as numeric when it contains only digits and '.'. So "1.2" passes, and
            // so does the empty string.
            return System.Text.RegularExpressions.Regex.Replace(number, "[^.0-9]", "") == number;
        }

        /// <summary>
        /// The Field number of the component.
        /// </summary>
        /// <returns></returns>
        public String Field { 
            get
            {
                return this.field;
            } set
            {
                if (value != null)
                {
                    // Trimmed before the check and before being stored, so " 5 " is saved as "5".
                    value = value.Trim();
                    if (!(IsNumeric(value)))
                    {
                        IsValid = false;
                        IsInvalidBecauseOfError = true;
                        InvalidReason = "The Field must be a number for path '" + OriginalPath + "'";
                    }
                }
                this.field = value;
                }
        }

        /// <summary>
        /// The Component number of the component.  Can be null or emtpy
        /// </summary>
        public String Component { 
            get
            {
                return this.component;
            } set
            {
                if (value != null)
                {
                    value = value.Trim();
                    if (!(IsNumeric(value)))
                    {
                        IsValid = false;
                        IsInvalidBecauseOfError = true;
                        InvalidReason = "The Component must be a number for path '" + OriginalPath + "'";
                    }
                }
                component = value;
            }
        }
        /// <summary>
        /// The Sub Component number of the component.  Can be null or emtpy
        /// </summary>
        public String SubComponent { 
            get
            {
                return this.subComponent;
            } set
            {
                if (value != null)
                {
                    value = value.Trim();
                    // A trailing '.' is rejected, so "1." is not accepted as a subcomponent.
                    if (!(IsNumeric(value)) || value.EndsWith("."))
                    {
                        IsValid = false;
                        IsInvalidBecauseOfError = true;
                        InvalidReason = "The SubComponent must be a number for path '" + OriginalPath + "'";
                    }
                }
                subComponent = value;
            }
        }

        /// <summary>
        /// Outputs a path that ends at the Component
        /// </summary>
        /// <returns></returns>
        public string ToComponentTerminatingPath()
        {
            var myPath = new System.Text.StringBuilder();

            myPath.Append(this.Segment);
            myPath.Append(this.SegmentIndex);

            // A null or empty Field means a segment-only path, so no "-" is added here.
            if (!String.IsNullOrEmpty(this.Field))
            {
                myPath.Append("-");
                myPath.Append(this.Field);
                myPath.Append(this.FieldRepeatIndex);

                if (this.Component != null)
                {
                    myPath.Append(".");
                    myPath.Append(this.Component);
                }
            }
            
            return myPath.ToString();
        }

        /// <summary>
        /// Outputs a path that ends at the Field Repeat Index
        /// </summary>
        /// <returns></returns>
        public string ToFieldRepeatIndexTerminatingPath()
        {
            var myPath = new System.Text.StringBuilder();

            myPath.Append(this.Segment);
            myPath.Append(this.SegmentIndex);

            if (!String.IsNullOrEmpty(this.Field))
            {
                myPath.Append("-");
                myPath.Append(this.Field);
                myPath.Append(this.FieldRepeatIndex);
            }
            return myPath.ToString();
        }
        /// <summary>
        /// Outputs a path that ends at the Field
        /// </summary>
        /// <returns></returns>
        public string ToFieldTerminatingPath()
        {
            var myPath = new System.Text.StringBuilder();

            myPath.Append(this.Segment);
            myPath.Append(this.SegmentIndex);

            if (!String.IsNullOrEmpty(this.Field))
            {
                myPath.Append("-");
                myPath.Append(this.Field);
            }
            return myPath.ToString();
        }
        /// <summary>
        /// Outputs a path that ends at the Segment Index
        /// </summary>
        /// <returns></returns>
        public string ToSegmentIndexTerminatingPath()
        {
            var myPath = new System.Text.StringBuilder();

            myPath.Append(this.Segment);
            myPath.Append(this.SegmentIndex);

            return myPath.ToString();
        }

        /// <summary>
        /// Outputs a path that ends at the Segment
        /// </summary>
        /// <returns></returns>
        public string ToSegmentTerminatingPath()
        {
            var myPath = new System.Text.StringBuilder();

            myPath.Append(this.Segment);

            return myPath.ToString();
        }

        /// <summary>
        /// Converts back to a path.
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            var myPath = new System.Text.StringBuilder();

            myPath.Append(this.Segment);
            myPath.Append(this.SegmentIndex);

            if (!String.IsNullOrEmpty(this.Field))
            {
                myPath.Append("-");
                myPath.Append(this.Field);
                myPath.Append(this.FieldRepeatIndex);

                // The subcomponent is only written inside the component branch, so a subcomponent
                // without a component is never output.
                if (this.Component != null)
                {
                    myPath.Append(".");
                    myPath.Append(this.Component);
                    if (this.SubComponent != null)
                    {
                        myPath.Append(".");
                        myPath.Append(this.SubComponent);
                    }
                }
            }
            return myPath.ToString();
        }
    }
}
