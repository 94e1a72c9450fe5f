/*
 * Turns an ordered list of workflow stages into a vertical flow diagram, either as inline SVG or
 * as Mermaid flowchart text, and turns a tree of transformer logic nodes into a second SVG. Each
 * SVG renderer walks its input from top to bottom. Local functions share a running y position, the
 * bottom of the last drawn shape and a one-shot edge label, so each connector runs from the
 * previous shape to the next one. Filters become decision shapes, and their "no" exits are elbow
 * paths routed down the right-hand side. Consecutive stages in one branch share a frame. Helpers
 * wrap and truncate text, format numbers and escape text for SVG or Mermaid.
 */
#pragma warning disable SA1000, SA1025, SA1111, SA1124, SA1404, SA1413, SA1602, SA1600, SA1202, SA1516, SA1609, SA1611, SA1623, SA1625, SA1633

using System.Globalization;
using System.Text;

namespace IntegrationHost.WorkflowDesigner.Core.Documentation
{
    /// <summary>Renders the flow diagram as an inline SVG image, elbow connectors for the skip shortcuts and all.</summary>
    public static class WorkflowDocumentationDiagramRenderer
    {
        /// <summary>
        /// Horizontal geometry of the stage diagram: nodes span x 40 to 400, so CenterX 220 is
        /// their middle. The two skip gutters sit at 434 and 474, right of that edge, so a stage
        /// skip and a branch skip never overlap. The stop pill spans 450 to 600, inside Width 620.
        /// </summary>
        private const double NodeX = 40;
        private const double NodeWidth = 360;
        private const double CenterX = 220;
        /// <summary>
        /// Vertical space between consecutive shapes. It is also reused as the x of a branch frame,
        /// which is NodeX minus 10.
        /// </summary>
        private const double Gap = 30;
        private const double DecisionHeight = 44;
        private const double DetailHeight = 22;
        private const double SkipX = 434;
        private const double OuterSkipX = 474;
        private const double StopX = 450;
        private const double StopWidth = 150;
        private const double Width = 620;

        /// <summary>Produces one inline, self-contained SVG image of the message flow.</summary>
        public static string RenderSvg(IReadOnlyList<WorkflowDocumentDiagramStage> stages, string linkBase = "")
        {
            ArgumentNullException.ThrowIfNull(stages);

            // These locals are shared with the local functions below. y is the top of the next
            // free slot, and previousBottom stays null until the first shape so that no connector
            // is drawn above it. branchMiddle and branchTop live outside the loop because one
            // branch spans several stages.
            StringBuilder body = new StringBuilder();
            double y = 10;
            double? previousBottom = null;
            string? edgeLabel = null;
            double branchMiddle = 0, branchTop = 0;
            for (int index = 0; index < stages.Count; index++)
            {
                WorkflowDocumentDiagramStage stage = stages[index];
                bool receiverGate = stage.Kind == WorkflowDocumentDiagramStageKind.Receiver;
                // A stage counts as branched only when it has both a non-zero Branch and a
                // condition. For Branch values 0,3,3,0 the stage at index 1 opens the branch and
                // index 2 closes it; a one-stage branch both opens and closes.
                bool inBranch = stage.Branch != 0 && stage.BranchCondition is not null;
                bool opensBranch = inBranch && (index <= 0 || stages[index - 1].Branch != stage.Branch);
                bool closesBranch = inBranch && (index + 1 >= stages.Count || stages[index + 1].Branch != stage.Branch);
                double skipMiddle = double.NaN;

                if (opensBranch)
                {
                    // The branch filter is drawn before the stage's own filter, so the flow reads
                    // branch test, then own test, then node. branchTop is taken after the diamond,
                    // so the frame encloses the stages but not the branch test.
                    branchMiddle = AddDecision(stage.BranchCondition!, stage.Anchor, stage.BranchConditionFull); // the branch's filter
                    branchTop = y;
                }

                if (stage.Condition is not null && !receiverGate)
                {
                    skipMiddle = AddDecision(stage.Condition, stage.Anchor, stage.ConditionFull);
                }

                // If a decision was just drawn, this connector starts at its bottom and carries
                // the pending "yes" label.
                Connect(y);
                // A node is 56 high, plus 22 per detail row and 10 of padding when any details
                // exist. Two details give 56 + 44 + 10 = 110.
                double height = 56 + (stage.Details.Count == 0 ? 0 : (stage.Details.Count * DetailHeight) + 10);
                body.Append(Node(y, height, stage, linkBase));
                previousBottom = y + height;
                y += height + Gap;

                // Drawn after the node so the elbow can land just below it, where the next
                // connector starts.
                if (!double.IsNaN(skipMiddle))
                {
                    Gutter(skipMiddle, SkipX, "no: skip");        // skips just this filter (elbow)
                }

                if (closesBranch)
                {
                    // The frame reaches 10 beyond branchTop and beyond the last node's bottom on
                    // each side, hence the +20 in its height.
                    body.Append(FormattableString.Invariant($"<rect class=\"d-branch\" x=\"{N(Gap)}\" y=\"{N(branchTop - 10)}\" width=\"{N(NodeWidth + 20)}\" height=\"{N(previousBottom!.Value - branchTop + 20)}\" rx=\"12\"/>\n"));
                    Gutter(branchMiddle, OuterSkipX, "no: skip all");   // skips this filter and every filter after it
                }

                // For receivers the filter comes after the node. Its "no" exit goes sideways to a
                // terminal pill, not around to the next stage.
                if (stage.Condition is not null && receiverGate)
                {
                    // The Receivers always run; a false filter stops processing at once.
                    double middle = AddDecision(stage.Condition, stage.Anchor, stage.ConditionFull);
                    body.Append(Line(NodeX + NodeWidth, middle, StopX, middle));
                    body.Append(Label(NodeX + NodeWidth + 14, middle - 6, "no"));
                    body.Append(FormattableString.Invariant($"<rect class=\"d-stop\" x=\"{N(StopX)}\" y=\"{N(middle - 16)}\" width=\"{N(StopWidth)}\" height=\"32\" rx=\"16\"/>\n"));
                    body.Append(FormattableString.Invariant($"<text class=\"d-text\" text-anchor=\"middle\" x=\"{N(StopX + (StopWidth / 2))}\" y=\"{N(middle + 4)}\">Not processed</text>\n"));
                }
            }

            Connect(y);
            body.Append(FormattableString.Invariant($"<circle class=\"d-arrow\" cx=\"{N(CenterX)}\" cy=\"{N(y + 7)}\" r=\"7\"/>\n"));
            body.Append(Label(CenterX + 14, y + 11, "End"));
            // The end marker is a radius-7 circle centred at y + 7. The extra 10 leaves a margin
            // under its bottom at y + 14.
            double height2 = y + 24;

            StringBuilder svg = new StringBuilder();
            svg.Append(FormattableString.Invariant($"<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 {N(Width)} {N(height2)}\" width=\"{N(Width)}\" height=\"{N(height2)}\" role=\"img\" aria-label=\"Message flow\">\n"));
            // Every edge path refers to this arrowhead marker through url(#wfdoc-arrow).
            svg.Append("<defs><marker id=\"wfdoc-arrow\" viewBox=\"0 0 10 10\" refX=\"9\" refY=\"5\" "
                + "markerWidth=\"8\" markerHeight=\"8\" orient=\"auto-start-reverse\"><path class=\"d-arrow\" "
                + "d=\"M0 0 L10 5 L0 10 z\"/></marker></defs>\n");
            svg.Append(body).Append("</svg>\n");
            return svg.ToString();

            // Connector into the node whose top is at toY, from the previous node's bottom (one-shot yes label).
            void Connect(double toY)
            {
                // Before anything has been drawn there is no source point, so nothing is
                // connected.
                if (previousBottom is not double from)
                {
                    return;
                }

                body.Append(Line(CenterX, from, CenterX, toY));
                // The label is consumed by the first connector after a decision, so only the
                // yes-edge is labelled.
                if (edgeLabel is not null)
                {
                    body.Append(Label(CenterX + 8, ((from + toY) / 2) + 4, edgeLabel));
                    edgeLabel = null;
                }
            }

            // Draws a decision diamond and its incoming link; returns the diamond's vertical middle.
            double AddDecision(string condition, string anchor, string? full)
            {
                Connect(y);
                // The anchor passed on already combines linkBase and the fragment, because
                // Decision writes it into the href unchanged.
                double decisionHeight = Decision(body, y, condition, linkBase + "#" + anchor, full);
                double result = y + (decisionHeight / 2);
                previousBottom = y + decisionHeight;
                edgeLabel = "yes";
                y += decisionHeight + Gap;
                return result;
            }

            // Routes a "no" from a diamond around the side of the flow and back into the next node.
            void Gutter(double fromMiddle, double gutter, string label)
            {
                // The path runs right from the decision's right point to the gutter, down to 15
                // below the node just drawn (inside the 30 gap), then left to just beside the
                // centre line.
                double over = previousBottom!.Value + 15;                              // clear of the next node's top edge
                body.Append(FormattableString.Invariant($"<path class=\"d-edge\" marker-end=\"url(#wfdoc-arrow)\" d=\"M{N(NodeX + NodeWidth)} {N(fromMiddle)} H{N(gutter)} V{N(over)} H{N(CenterX + 3)}\"/>\n"));
                body.Append(Label(gutter + 6, fromMiddle + 18, label));
            }
        }

        /// <summary>Same flow as a Mermaid <c>flowchart</c>, shortcuts included.</summary>
        public static string RenderMermaid(IReadOnlyList<WorkflowDocumentDiagramStage> stages)
        {
            ArgumentNullException.ThrowIfNull(stages);

            // The index bound lets callers probe one past the last stage, which ends the branch
            // scan below.
            bool InBranch(int index) => index < stages.Count && stages[index].Branch != 0 && stages[index].BranchCondition is not null;
            bool StartsBranch(int index) => InBranch(index) && (index <= 0 || stages[index - 1].Branch != stages[index].Branch);
            bool HasOwnDecision(int index) => stages[index].Condition is not null && stages[index].Kind != WorkflowDocumentDiagramStageKind.Receiver;
            // Node ids are s for a stage, d for its own filter and b for a branch filter. A stage
            // entered through its own filter starts at d, otherwise at s.
            string Inner(int index) => HasOwnDecision(index) ? "d" + index : "s" + index;               // first node of the stage itself
            // Example: if stage 3 opens a branch, Entry(3) is b3. Past the last stage, Entry
            // returns fin.
            string Entry(int index) => index >= stages.Count ? "fin" : StartsBranch(index) ? "b" + index : Inner(index); // where the flow enters a stage

            StringBuilder mermaid = new StringBuilder("flowchart TD\n");
            for (int index = 0; index < stages.Count; index++)
            {
                WorkflowDocumentDiagramStage stage = stages[index];
                // Mermaid labels use <br/> for line breaks, and every text piece passes through M
                // first.
                string label = M(stage.Title) + (stage.Disabled ? "<br/>Disabled, skipped" : "")
                    + (stage.Subtitle is null ? "" : "<br/>" + M(stage.Subtitle))
                    + string.Concat(stage.Details.Select(detail => "<br/>" + M(detail.Text)));
                mermaid.Append(FormattableString.Invariant($"  s{index}[\"{label}\"]\n"));
                // Receivers with a filter take the else arm. All other stages link forward,
                // optionally through branch and own decisions.
                if (stage.Kind != WorkflowDocumentDiagramStageKind.Receiver || stage.Condition is null)
                {
                    if (StartsBranch(index))
                    {
                        // Advances past every consecutive stage of the same branch, so "skip all"
                        // lands on whatever follows the branch.
                        int after = index + 1;
                        while (InBranch(after) && stages[after].Branch == stage.Branch)
                        {
                            after++;
                        }

                        mermaid.Append(FormattableString.Invariant($"  b{index}{{\"{M(stage.BranchCondition!)}\"}}\n  b{index} -- yes --> {Inner(index)}\n"));
                        mermaid.Append(FormattableString.Invariant($"  b{index} -- no: skip all --> {Entry(after)}\n"));
                    }

                    if (HasOwnDecision(index))
                    {
                        mermaid.Append(FormattableString.Invariant($"  d{index}{{\"{M(stage.Condition!)}\"}}\n  d{index} -- yes --> s{index}\n"));
                        mermaid.Append(FormattableString.Invariant($"  d{index} -- no: skip --> {Entry(index + 1)}\n"));
                    }

                    mermaid.Append(FormattableString.Invariant($"  s{index} --> {Entry(index + 1)}\n"));
                }
                else
                {
                    // Same receiver gate as in the SVG: the node runs first, then its filter
                    // either stops at the shared terminal or continues.
                    mermaid.Append(FormattableString.Invariant($"  d{index}{{\"{M(stage.Condition!)}\"}}\n  s{index} --> d{index}\n"));
                    mermaid.Append(FormattableString.Invariant($"  d{index} -- no --> stop([Not processed])\n  d{index} -- yes --> {Entry(index + 1)}\n"));
                }
            }

            // Declared once after the loop, though edges above may already point to it.
            mermaid.Append("  fin([End])\n");
            return mermaid.ToString();
        }

        /// <summary>Transformer logic as inline vector graphics with outline links.</summary>
        public static string RenderLogicSvg(IReadOnlyList<WorkflowDocumentLogicNode> nodes, string linkBase = "")
        {
            ArgumentNullException.ThrowIfNull(nodes);

            // Nested children are indented 16 on each side, so their centre stays at 250 and the
            // vertical connectors line up at every depth.
            const double logicCenterX = 250;
            StringBuilder body = new StringBuilder();
            double y = 8;
            double? previousBottom = null;
            string? edgeLabel = null;
            // Lowest y any shape or elbow reaches. Elbows can extend past previousBottom, so the
            // height is taken from this.
            double extent = 0;
            RenderLogicNodes(nodes, Gap, 440);
            double svgWidth = 510;
            // For an empty list nothing is drawn and the height comes out as 8 + 12 = 20.
            double svgHeight = Math.Ceiling(Math.Max(extent, previousBottom ?? y) + 12);
            StringBuilder svg = new StringBuilder();
            svg.Append(FormattableString.Invariant($"<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 {N(svgWidth)} {N(svgHeight)}\" width=\"{N(svgWidth)}\" height=\"{N(svgHeight)}\" style=\"aspect-ratio:{N(svgWidth)}/{N(svgHeight)};overflow:visible\" role=\"img\" aria-label=\"Transformer logic\">\n"));
            svg.Append("<defs><marker id=\"wfdoc-logic-arrow\" viewBox=\"0 0 10 10\" refX=\"9\" refY=\"5\" markerWidth=\"8\" markerHeight=\"8\" orient=\"auto-start-reverse\"><path class=\"d-arrow\" d=\"M0 0 L10 5 L0 10 z\"/></marker></defs>\n");
            svg.Append(body).Append("</svg>\n");
            return svg.ToString();

            void ConnectNode(double toY)
            {
                if (previousBottom is not double from)
                {
                    return;
                }

                body.Append(LogicLine(logicCenterX, from, logicCenterX, toY));
                if (edgeLabel is not null)
                {
                    body.Append(Label(logicCenterX + 8, ((from + toY) / 2) + 4, edgeLabel));
                    edgeLabel = null;
                }
            }

            void LogicExtent(double bottom)
            {
                extent = Math.Max(extent, bottom);
            }

            string LogicOpen(WorkflowDocumentLogicNode node)
            {
                // Nodes with an anchor become links; the rest use a plain group. Either way the
                // title tooltip shows the full text when one exists.
                return node.Anchor is null
                    ? "<g><title>" + E(node.FullText ?? node.Text) + "</title>"
                    : "<a href=\"" + E(linkBase) + "#" + E(node.Anchor) + "\"><title>" + E(node.FullText ?? node.Text) + "</title>";
            }

            static string LogicClose(WorkflowDocumentLogicNode node)
            {
                return node.Anchor is null ? "</g>\n" : "</a>\n";
            }

            void LogicText(List<string> lines, double middle)
            {
                // Lines are 16 apart and centred on middle, with a +4 baseline shift. Three lines
                // around middle 50 sit at 38, 54 and 70.
                double top = middle + 4 - ((lines.Count - 1) * 8);
                for (int index = 0; index < lines.Count; index++)
                {
                    body.Append(FormattableString.Invariant($"<text class=\"d-text\" text-anchor=\"middle\" x=\"{N(logicCenterX)}\" y=\"{N(top + (index * 16))}\">{E(lines[index])}</text>"));
                }
            }

            void RenderLogicNodes(IReadOnlyList<WorkflowDocumentLogicNode> list, double x, double width)
            {
                // Characters per line are estimated at about 7.6 pixels each, with a floor of 18.
                // The top-level width 440 allows 57.
                int maximumWidth = Math.Max(18, (int)(width / 7.6));
                foreach (WorkflowDocumentLogicNode node in list)
                {
                    ConnectNode(y);
                    // Node height is at least 34 and grows 16 per wrapped line, up to four lines;
                    // two lines give 50.
                    List<string> labels = Wrap(node.Kind == WorkflowDocumentLogicKind.When ? node.Text + "?" : node.Text, maximumWidth, 4);
                    double height = Math.Max(34, 18 + (labels.Count * 16));
                    double top = y;
                    double middle = y + (height / 2);
                    body.Append(LogicOpen(node));
                    if (node.Kind == WorkflowDocumentLogicKind.When)
                    {
                        // The condition shape is a six-point outline whose right point at x +
                        // width is where the skip elbow starts.
                        body.Append(FormattableString.Invariant($"<polygon class=\"d-decision\" points=\"{N(x + 14)},{N(y)} {N(x + width - 14)},{N(y)} {N(x + width)},{N(middle)} {N(x + width - 14)},{N(y + height)} {N(x + 14)},{N(y + height)} {N(x)},{N(middle)}\"/>"));
                    }
                    else
                    {
                        body.Append(FormattableString.Invariant($"<rect class=\"{(node.Kind == WorkflowDocumentLogicKind.ForEach ? "d-loop" : "d-node d-step")}\" x=\"{N(x)}\" y=\"{N(y)}\" width=\"{N(width)}\" height=\"{N(height)}\" rx=\"{(node.Kind == WorkflowDocumentLogicKind.ForEach ? 14 : 6)}\"/>"));
                    }

                    LogicText(labels, middle);
                    body.Append(LogicClose(node));
                    LogicExtent(y + height);
                    previousBottom = y + height;
                    // Sibling and child nodes are spaced by DetailHeight (22), not by Gap.
                    y += height + DetailHeight;

                    // An Otherwise node gets its own shape and its children: no frame or skip
                    // elbow are drawn for it.
                    if (node.Kind == WorkflowDocumentLogicKind.Otherwise)
                    {
                        if (node.Children.Count > 0)
                        {
                            RenderLogicNodes(node.Children, x + 16, width - 32);
                        }

                        continue;
                    }

                    if (node.Kind == WorkflowDocumentLogicKind.When)
                    {
                        // The first child's connector is labelled "yes".
                        edgeLabel = "yes";
                    }

                    if (node.Children.Count > 0)
                    {
                        RenderLogicNodes(node.Children, x + 16, width - 32);
                    }

                    if (node.Kind == WorkflowDocumentLogicKind.When)
                    {
                        // Cleared here so that a When without children does not pass "yes" to the
                        // next sibling's connector.
                        edgeLabel = null;
                        // previousBottom now belongs to the last descendant, so the elbow comes
                        // back 11 below the whole block, halfway into the 22 gap.
                        double below = previousBottom!.Value + 11;
                        body.Append(FormattableString.Invariant($"<path class=\"d-edge\" marker-end=\"url(#wfdoc-logic-arrow)\" d=\"M{N(x + width)} {N(middle)} H{N(x + width + 10)} V{N(below)} H{N(logicCenterX + 3)}\"/>\n"));
                        LogicExtent(below + 8);
                    }
                    else
                    {
                        // Every node that is neither When nor Otherwise gets a frame around itself
                        // and its descendants. previousBottom and y then move down 6 so the next
                        // connector starts at the frame's bottom edge.
                        double bodyTop = top - 6;
                        body.Append(FormattableString.Invariant($"<rect class=\"d-branch\" x=\"{N(x - 6)}\" y=\"{N(bodyTop)}\" width=\"{N(width + 12)}\" height=\"{N(previousBottom!.Value - top + 12)}\" rx=\"12\"/>\n"));
                        previousBottom = previousBottom + 6;
                        y += 6;
                        LogicExtent(previousBottom!.Value + 2);
                    }
                }
            }
        }

        private static string LogicLine(double x1, double y1, double x2, double y2)
            => FormattableString.Invariant($"<path class=\"d-edge\" marker-end=\"url(#wfdoc-logic-arrow)\" d=\"M{N(x1)} {N(y1)} L{N(x2)} {N(y2)}\"/>\n");

        private static string Node(double y, double height, WorkflowDocumentDiagramStage stage, string linkBase)
        {
            // Disabled styling takes precedence over the kind-specific class.
            string cls = stage.Disabled ? "d-node d-off" : stage.Kind switch
            {
                WorkflowDocumentDiagramStageKind.Receiver => "d-node d-receiver",
                WorkflowDocumentDiagramStageKind.Response => "d-node d-response",
                WorkflowDocumentDiagramStageKind.Variables => "d-node d-variables",
                _ => "d-node",
            };

            StringBuilder node = new StringBuilder();
            node.Append(FormattableString.Invariant($"<a href=\"{E(linkBase)}#{E(stage.Anchor)}\"><title>{E(stage.Title)}</title>"));
            node.Append(FormattableString.Invariant($"<rect class=\"{cls}\" x=\"{N(NodeX)}\" y=\"{N(y)}\" width=\"{N(NodeWidth)}\" height=\"{N(height)}\" rx=\"8\"/>"));
            node.Append(FormattableString.Invariant($"<text class=\"d-title\" x=\"{N(NodeX + 16)}\" y=\"{N(y + 24)}\">{E(Truncate(stage.Title, 44))}</text>"));
            // String concatenation treats a null Subtitle as empty, so a disabled stage without a
            // subtitle still shows the prefix.
            string sub = (stage.Disabled ? "Disabled, skipped · " : "") + stage.Subtitle;
            node.Append(FormattableString.Invariant($"<text class=\"d-sub\" x=\"{N(NodeX + 16)}\" y=\"{N(y + 43)}\">{E(Truncate(sub, 56))}</text></a>\n"));
            for (int index = 0; index < stage.Details.Count; index++)
            {
                WorkflowDocumentDiagramDetail detail = stage.Details[index];
                // The checks run in order: "For each " anywhere wins over "When ", and only text
                // starting with "and " gets the ellipsis marker.
                string symbol = detail.Text.Contains("For each ", StringComparison.Ordinal) ? "↻ "
                    : detail.Text.Contains("When ", StringComparison.Ordinal) ? "◇ "
                    : detail.Text.StartsWith("and ", StringComparison.Ordinal) ? "… "
                    : "• ";
                // Each detail is its own link, indented 16 per depth level. Its allowed length
                // shrinks by 2 per level to make room for the indent.
                node.Append(FormattableString.Invariant($"<a href=\"{E(linkBase)}#{E(detail.Anchor)}\"><title>{E(detail.Text)}</title><text class=\"d-text\" x=\"{N(NodeX + 16 + (detail.Depth * 16))}\" y=\"{N(y + 66 + (index * DetailHeight))}\">{E(symbol + Truncate(detail.Text, 50 - (detail.Depth * 2)))}</text></a>\n"));
            }

            return node.ToString();
        }

        private static double Decision(StringBuilder svg, double y, string condition, string anchor, string? full = null)
        {
            // The whole condition, wrapped to the diamond's usable width.
            List<string> lines = Wrap(condition + "?", 46, 6);
            // One wrapped line keeps the minimum height of 44; two lines give 52; up to six lines
            // are allowed.
            double height = Math.Max(DecisionHeight, 20 + (lines.Count * 16));
            double endx = NodeX + NodeWidth;                                  // the diamond's right point
            double cy = y + (height / 2);
            string points = FormattableString.Invariant($"{N(NodeX + 18)},{N(y)} {N(endx - 18)},{N(y)} {N(endx)},{N(cy)} {N(endx - 18)},{N(y + height)} {N(NodeX + 18)},{N(y + height)} {N(NodeX)},{N(cy)}");
            svg.Append(FormattableString.Invariant($"<a href=\"{E(anchor)}\"><title>{E(string.IsNullOrEmpty(full) ? condition : full)}</title><polygon class=\"d-decision\" points=\"{points}\"/>"));

            double top = cy + 4 - ((lines.Count - 1) * 8);                         // text block centred
            for (int index = 0; index < lines.Count; index++)
            {
                svg.Append(FormattableString.Invariant($"<text class=\"d-text\" text-anchor=\"middle\" x=\"{N(CenterX)}\" y=\"{N(top + (index * 16))}\">{E(lines[index])}</text>"));
            }

            svg.Append("</a>\n");
            return height;
        }

        /// <summary>Greedy word wrap; the last line is truncated.</summary>
        private static List<string> Wrap(string text, int width, int maximumLines)
        {
            List<string> lines = new List<string>();
            string rest = text.Trim();
            while (rest.Length > width && lines.Count < maximumLines - 1)
            {
                // The backward search starts at index width, which is valid because the loop only
                // runs while the text is longer than width.
                int split = rest.LastIndexOfAny(new[] { ' ', ',' }, width);
                // A break found past a third of the width is kept together with its separator.
                // Otherwise the text is cut hard at width. With width 46, a space at 40 splits at
                // 41, while one at 10 gives a cut at 46.
                split = split > width / 3 ? split + 1 : width;
                lines.Add(rest.Substring(0, split).TrimEnd());
                rest = rest[split..].TrimStart();
            }

            // The loop stops one line early, so this last line may hold the remainder and is
            // shortened to width.
            lines.Add(Truncate(rest, width));
            return lines;
        }

        private static string Line(double x1, double y1, double x2, double y2)
            => FormattableString.Invariant($"<path class=\"d-edge\" marker-end=\"url(#wfdoc-arrow)\" d=\"M{N(x1)} {N(y1)} L{N(x2)} {N(y2)}\"/>\n");

        private static string Label(double x, double y, string text)
            => FormattableString.Invariant($"<text class=\"d-label\" x=\"{N(x)}\" y=\"{N(y)}\">{E(text)}</text>\n");

        private static string Truncate(string text, int length)
            => text.Length > length ? text.Substring(0, length - 1).TrimEnd() + "…" : text;

        /// <summary>
        /// Invariant culture keeps the decimal point out of reach of locale settings. Up to two
        /// decimals are kept, so 12.0 prints as 12.
        /// </summary>
        private static string N(double value) => value.ToString("0.##", CultureInfo.InvariantCulture);

        private static string E(string text) => WorkflowDocumentationHtmlRenderer.E(text);

        private static string M(string text)
        {
            // Control characters and line or paragraph separators collapse into one space between
            // visible characters. Leading and trailing ones are dropped, so "a\r\nb" becomes "a
            // b".
            StringBuilder safe = new StringBuilder(text.Length + 8);
            bool spaceNeeded = false;
            foreach (char ch in text)
            {
                if (char.IsControl(ch) || ch is '\u2028' or '\u2029')
                {
                    spaceNeeded = safe.Length > 0;
                    continue;
                }

                if (spaceNeeded)
                {
                    safe.Append(' ');
                    spaceNeeded = false;
                }

                // Characters with meaning in Mermaid label syntax become its #…; entity codes.
                // This way a quote cannot end the ["…"] label early.
                safe.Append(ch switch
                {
                    '#' => "#35;",
                    '&' => "#amp;",
                    '"' => "#quot;",
                    '<' => "#lt;",
                    '>' => "#gt;",
                    '`' => "#96;",
                    _ => ch.ToString(),
                });
            }

            return safe.ToString();
        }
    }
}
