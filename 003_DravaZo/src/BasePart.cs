/*
 * Base for the nodes of the parsed message tree (the message, segments, fields, components),
 * keeping each node's raw text, parent, owning message, location code path and character span in
 * the whole document. Children are parsed lazily: Load calls Reload once, which runs the
 * subclass's LoadChildParts and fills ChildParts. Editing Text rewrites each ancestor's text from
 * its children, then walks the whole tree from the message root to recompute every position.
 * Cursor handling descends from a character offset to the deepest part under it, and the message's
 * segment notifications are debounced through short timers.
 */
using System;
using System.Timers;

namespace DravaZo
{
	using System.Collections.Generic;
	using System.ComponentModel;
	using System.Linq;

	public abstract class BasePart : INotifyPropertyChanged
	{
		#region Properties
		
		/// <summary>
		/// Backing list for ChildParts; null until LoadChildParts assigns it, and Unload resets it
		/// to an empty list.
		/// </summary>
		private List<BasePart> childParts;
		/// <summary>
		/// Guards that keep at most one debounce timer alive per notification: this one for
		/// CurrentSegment, the next for AllSegments.
		/// </summary>
		private bool istimerrunning;
		private bool istimer1running;
		/// <summary>
		/// Raw text of this part; SetTextQuietly and SetText write it without the ancestor rebuild
		/// and repositioning done by the Text setter.
		/// </summary>
		private string text;
		public bool IsLoaded { get; set; }
		public string Description { get; set; }
		public string Text
		{
			get => text;
			// Only a real change triggers work: ancestors rebuild their text, then positions are
			// recomputed from the root. When the edited part is MSH-9.1, its sibling MSH-9.2 is
			// looked up through the parent and told to refresh GetCurrentAdjustedDataTable.
			set
			{
				if (text != value)
				{
					text = value;
					RebuildParentTextQuietly();
					RecalculatePositionInTheDocument();
					if (FullLocationCode == "MSH-9.1" && PropertyChanged != null && Parent != null)
					{
						var temp = Parent.GetPart(new PathSplitter(SegmentsEnum.MSH, 9, 2));
						if (temp != null)
						{
							temp.RaisePropertyChanged("GetCurrentAdjustedDataTable");
						}
					}
				}
			}
		}
		/// <summary>
		/// Walks up to the root, setting each ancestor's text to what its ToString builds from its
		/// children, without raising change events. While the message's BeginUpdateCount is above
		/// zero nothing is rebuilt.
		/// </summary>
		public virtual void RebuildParentTextQuietly()
		{
			if(Message.BeginUpdateCount > 0)
			{
				return;
			}
			if (Parent != null)
			{
				Parent.SetTextQuietly(Parent.ToString());
				Parent.RebuildParentTextQuietly();
			}
		}
		public virtual void SetTextQuietly(string text)
		{
			this.text = text;
		}

		/// <summary>
		/// Always restarts from the message root at offset 0, so a single edit repositions the
		/// whole document.
		/// </summary>
		public virtual void RecalculatePositionInTheDocument()
		{
			Message.RecalculatePositionInTheDocument(0, 0);
		}

		/// <summary>
		/// Sets this part's span, loads its children if needed, then lays the children out end to
		/// end: each starts at the previous one's start plus its text length plus one separator.
		/// Between segments the separator length is the message's actual segment separator length;
		/// everywhere else it is 1. Example: segments of length 10 and 8 with a one-character
		/// separator start at 0 and 11. Returns this part's own start so the caller can continue
		/// from it.
		/// </summary>
		public virtual int RecalculatePositionInTheDocument(int locationOfFirstCharacterInParentPart, int positionInWholeDocument)
		{
			UpdatePositionInDocument(this, locationOfFirstCharacterInParentPart, positionInWholeDocument);
			Load();
			if (childParts != null)
			{
				var offset = 1;
				if (this is HL7Message)
				{
					offset = Message.ActualSegmentSeperator.Length;
				}
				locationOfFirstCharacterInParentPart = 0;
				foreach (var part in childParts)
				{
					positionInWholeDocument = part.RecalculatePositionInTheDocument(locationOfFirstCharacterInParentPart, positionInWholeDocument);
					locationOfFirstCharacterInParentPart += part.text.Length + offset;
					positionInWholeDocument += part.text.Length + offset;
				}
			}
			return PositionInTheDocument.Start;
		}

		/// <summary>
		/// Unlike SetTextQuietly this raises a Text change, but it still leaves ancestors and
		/// positions untouched.
		/// </summary>
		protected void SetText(string text)
		{
			this.text = text;
			if(PropertyChanged != null)
			{
				PropertyChanged(this, new PropertyChangedEventArgs(nameof(Text)));
			}
		}

		public BasePart Parent { get; private set; }
		
		public HL7Message Message { get; private set; }
		public override string ToString() { return Text; }
		public string LocationCode { get; protected set; }
		public string FullLocationCode { get; protected set; }
		public int Index { get; set; }
		
		public int CursorLocation { get; protected set; }
		
		public int LocationOfFirstCharacter { get; set; }

		public PositionInTheDocument PositionInTheDocument { get; set; }

		public List<BasePart> ChildParts
		{
			get => childParts;

			// Outside OnlyUpdateChangesMode the list is simply replaced. In that mode, a list of
			// the same count is merged into the existing child objects, copying location code and
			// position and only replacing and reloading children whose text differs, so the
			// existing objects stay in place. A different count replaces the list and raises the
			// segment change; if either list is null, OnChildPartsChanged runs before the
			// assignment.
			protected set
			{
				if (!Message.OnlyUpdateChangesMode)
				{
					childParts = value;
					OnChildPartsChanged();
				}
				else
				{
					if (childParts != null && value != null && childParts.Count == value.Count)
					{
						for (var a = 0; a < childParts.Count; a++)
						{
							childParts[a].LocationCode = value[a].LocationCode;
							childParts[a].PositionInTheDocument = value[a].PositionInTheDocument;
							if (childParts[a].Text != value[a].Text)
							{
								childParts[a].SetText(value[a].Text);
								childParts[a].Reload();
							}
						}
						OnChildPartsChanged();
					}
					else if (childParts != null && value != null && childParts.Count != value.Count)
					{
						childParts = value;
						Message.RaiseCurrentSegmentChanged();
						OnChildPartsChanged();
					}
					else
					{
						OnChildPartsChanged();
						childParts = value;
					}
				}
			}
		}

		public BasePart CurrentChildPart { get => currentChildPart;
			// Raises CurrentChildPart plus a name matching the level: debounced CurrentSegment on
			// the message, CurrentField on a segment, CurrentComponent on a field,
			// CurrentSubComponent on a component. Nothing is raised when there are no listeners.
			protected set
			{
				currentChildPart = value;
				if(PropertyChanged != null)
				{
					PropertyChanged(this, new PropertyChangedEventArgs(nameof(CurrentChildPart)));
					if (this is HL7Message)
					{
						RaiseCurrentSegmentChanged();
					}
					if(this is Segment)
					{
						PropertyChanged(this, new PropertyChangedEventArgs("CurrentField"));
					}
					if(this is Field)
					{
						PropertyChanged(this, new PropertyChangedEventArgs("CurrentComponent"));
					}
					if(this is Component)
					{
						PropertyChanged(this, new PropertyChangedEventArgs("CurrentSubComponent"));
					}
				}
			}
		}

		private BasePart currentChildPart;

		public virtual event PropertyChangedEventHandler PropertyChanged;
		#endregion Properties
		#region Methods
		
		/// <summary>
		/// Reparses children unconditionally; Load only calls it while IsLoaded is false.
		/// </summary>
		public virtual void Reload()
		{
			LoadChildParts();
			IsLoaded = true;
		}

		public void Load()
		{
			if (!IsLoaded)
			{
				Reload();
			}
		}

		protected abstract void LoadChildParts();
		
		/// <summary>
		/// Drops the parsed children and clears IsLoaded so the next Load reparses from the text.
		/// </summary>
		public static void Unload(BasePart basepart)
		{
			basepart.childParts = new List<BasePart>();
			basepart.IsLoaded = false;
		}

		public abstract string GetCurrentPath();
		/// <summary>
		/// Concatenates location codes from the root down with no separator; Component overrides
		/// this to insert a dot.
		/// </summary>
		public virtual string GetPath()
		{
			var retVal = "";
			if (Parent != null)
			{
				retVal = Parent.GetPath();
			}
			return retVal + LocationCode;
		}

		public abstract string GetDescriptionName();

		public abstract BasePart GetPart(PathSplitter path);
		
		/// <summary>
		/// The exact line-ending alternation pattern is run as a regular expression so any line
		/// ending splits; any other delimiter splits on each of its characters separately, so a
		/// two-character delimiter acts as two alternatives.
		/// </summary>
		public string[] Split(string text, string delimiter)
		{
			string[] splitInto = null;
			if ("\r\n|\r|\n" == delimiter)
			{
				splitInto = System.Text.RegularExpressions.Regex.Split(text, delimiter);
			}
			else
			{
				splitInto = text.Split(delimiter.ToCharArray());
			}
			return splitInto;
		}
		public void RaiseCurrentPartChanged()
		{
			if (PropertyChanged != null)
			{
				PropertyChanged(this, new PropertyChangedEventArgs("CurrentPart"));
			}
		}

		public void RaiseDescriptionManagerChanged()
		{
			if (PropertyChanged != null)
			{
				PropertyChanged(this, new PropertyChangedEventArgs("DescriptionManager"));
			}
		}

		public void RaisePropertyChanged(string propertyName)
		{
			if (PropertyChanged != null)
			{
				PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
			}
		}

		/// <summary>
		/// RecalculatePositionInTheDocument passes the part itself here, so the type test is on
		/// this part. A message gets its span at positionInWholeDocument; any other part has starts
		/// of 4 and 5 moved back to 3 and 4, with the line offset set to match.
		/// LocationOfFirstCharacter is updated in every case.
		/// </summary>
		public void UpdatePositionInDocument(BasePart parent, int locationOfFirstCharacterInLine, int positionInWholeDocument)
		{
			if (parent is HL7Message)
			{
				PositionInTheDocument = new PositionInTheDocument(positionInWholeDocument, text.Length);
			}
			else if (parent != null)
			{
				if (positionInWholeDocument == 4)
				{
					positionInWholeDocument = 3;
					locationOfFirstCharacterInLine = 3;
				}
				else if(positionInWholeDocument == 5)
				{
					positionInWholeDocument = 4;
					locationOfFirstCharacterInLine = 4;
				}
				PositionInTheDocument = new PositionInTheDocument(positionInWholeDocument, text.Length);
			}
			LocationOfFirstCharacter = locationOfFirstCharacterInLine;
		}

		/// <summary>
		/// Hook for subclasses, called from the ChildParts setter; empty here.
		/// </summary>
		protected virtual void OnChildPartsChanged()
		{
			
		}

		/// <summary>
		/// On the message, the first call starts a 200 ms timer and later calls return until it
		/// fires, so a burst of changes raises CurrentSegment once. The event comes from the
		/// timer's Elapsed callback, which runs on a thread-pool thread since no
		/// SynchronizingObject is set. Other parts forward a CurrentPart change to the message
		/// instead.
		/// </summary>
		protected void RaiseCurrentSegmentChanged()
		{
			if (this is HL7Message)
			{
				if (istimerrunning)
					return;
				istimerrunning = true;
				System.Timers.Timer myTimer = new System.Timers.Timer(200);
				myTimer.AutoReset = true;
				myTimer.Elapsed += new ElapsedEventHandler((a, b) =>
				{
					if (PropertyChanged != null)
					{
						PropertyChanged(this, new PropertyChangedEventArgs("CurrentSegment"));
					}
					myTimer.Stop();
					istimerrunning = false;
				});
				myTimer.Start();
			}
			else
			{
				Message.RaiseCurrentPartChanged();
			}
		}

		/// <summary>
		/// Same debounce as RaiseCurrentSegmentChanged, with its own flag, for AllSegments.
		/// </summary>
		protected void RaiseAllSegmentsChanged()
		{
			if (this is HL7Message)
			{
				if (istimer1running)
					return;
				istimer1running = true;
				System.Timers.Timer myTimer = new System.Timers.Timer(200);
				myTimer.AutoReset = true;
				myTimer.Elapsed += new ElapsedEventHandler((a, b) =>
				{
					if (PropertyChanged != null)
					{
						PropertyChanged(this, new PropertyChangedEventArgs("AllSegments"));
					}
					myTimer.Stop();
					istimer1running = false;
				});
				myTimer.Start();
			}
			else
			{
				Message.RaiseAllSegmentsChanged();
			}
		}

		/// <summary>
		/// Picks the child under a character offset relative to this part. doc_loc accumulates each
		/// child's end plus one separator; the first child ending past the offset wins, and the
		/// last child takes anything beyond. A first child "MSH" or a second child equal to the
		/// field separator counts one character less. Example: children PID, 1, ABC and offset 5
		/// give ends 4 then 6, so child 1 is chosen. Children holding component or subcomponent
		/// separators are descended into with the offset made relative to them. Returns null when
		/// there are no children.
		/// </summary>
		public virtual BasePart SetCurrentLocation(int location)
		{
			Load();
			CursorLocation = location;
			int doc_loc = 0;
			int found_loc_start = 0;
			for (var a = 0; a < ChildParts.Count - 1; a++)
			{
				doc_loc = doc_loc + ChildParts[a].Text.Length + 1;
				if (a == 0 && ChildParts[a].Text=="MSH")
					doc_loc--;
				if (a == 1 && ChildParts[a].Text== Message.FieldSeperator)
					doc_loc--;
				if (doc_loc > location)
				{
					if (CurrentChildPart != ChildParts[a])
						CurrentChildPart = ChildParts[a];
					if (CurrentChildPart.Text.Contains(Message.ComponentSeperator) || CurrentChildPart.Text.Contains(Message.SubComponentSeperator))
					{
						// The message's separator text as third child is not descended into, even
						// though it contains separator characters.
						if (!(a == 2 && CurrentChildPart.Text == HL7Message.SeperatorText))
							CurrentChildPart.SetCurrentLocation(location - found_loc_start);
					}
					return CurrentChildPart;

				}
				found_loc_start = doc_loc;
			}
			if(ChildParts.Count < 1)
			{
				return null;
			}
			if (CurrentChildPart != ChildParts[ChildParts.Count - 1])
				CurrentChildPart = ChildParts[ChildParts.Count - 1];
			if (CurrentChildPart.Text.Contains(Message.ComponentSeperator) || CurrentChildPart.Text.Contains(Message.SubComponentSeperator))
			{
				CurrentChildPart.SetCurrentLocation(location - found_loc_start);
			}
			return CurrentChildPart;
		}

		public bool HasSiblings()
		{
			return Parent != null && Parent.ChildParts.Count > 1;
		}

		public abstract PositionInTheDocument SetCurrentPath(PathSplitter path);
		/// <summary>
		/// Marks each ancestor's current child by writing the backing field directly, so no change
		/// events are raised.
		/// </summary>
		public virtual void SetAsCurrentItem()
		{
			if (Parent != null)
			{
				Parent.currentChildPart = this;
				Parent.SetAsCurrentItem();
			}
		}

		public bool HasChildren { get => hasChildren; set { hasChildren = value;
				if (PropertyChanged != null)
				{
					PropertyChanged(this, new PropertyChangedEventArgs(nameof(HasChildren)));
				}
			} }

		private bool hasChildren;

		/// <summary>
		/// Resolves the owning message: the parent if it is the message, the part itself when there
		/// is no parent (so a parentless part must be an HL7Message), otherwise the parent's
		/// message. Starts are the parent's start plus the offset, with offset 2 under a segment
		/// moved to 3. FullLocationCode joins segment children with a dash and deeper levels with a
		/// dot, e.g. MSH, MSH-9, MSH-9.1; an empty code under a segment reuses the segment's code.
		/// </summary>
		public BasePart(string text, BasePart parent, string locationCode, int index, int locationOfFirstCharacter)
        {

			if (parent is HL7Message)
			{
				Message = (HL7Message)parent;
				PositionInTheDocument = new PositionInTheDocument(locationOfFirstCharacter, text.Length);
				FullLocationCode = locationCode;
			}
			else if (parent == null)
			{
				Message = (HL7Message)this;
				FullLocationCode = locationCode;
			}
			else
			{
				Message = parent.Message;
				if (parent.PositionInTheDocument != null)
				{
					if (locationOfFirstCharacter == 2 && parent is Segment)
					{
						locationOfFirstCharacter = 3;
					}
					PositionInTheDocument = new PositionInTheDocument(locationOfFirstCharacter + parent.PositionInTheDocument.Start, text.Length);
				}
				else
				{
					PositionInTheDocument = new PositionInTheDocument(locationOfFirstCharacter, text.Length);
				}
				if(parent is Segment)
				{
					if(string.IsNullOrEmpty(locationCode))
					{
						FullLocationCode = parent.FullLocationCode;
					}
					else
					{
						FullLocationCode = parent.FullLocationCode + "-" + locationCode;
					}
				}
				else
				{
					FullLocationCode = parent.FullLocationCode + "." + locationCode;
				}
			}
			LocationOfFirstCharacter = locationOfFirstCharacter;
			Index = index;
			this.text = text;
			LocationCode = locationCode;
			Parent = parent;
		}
		#endregion Methods
	}
}
