/*
 * Converts a Task to and from XML rooted at AMTASK: Serialize writes a header of TASKINFO and
 * ATTACHMENTINFO elements, then variables, one AMFUNCTION per function and base64 attachment
 * contents, and Deserialize or Read parse the same layout back through LoadSections. Steps go out
 * through WriteBlock and come back through ReadNodes, which agree that a whitespace node before
 * each step encodes its Indentation, a tab counting as TabSpacing spaces. Regions become a comment
 * marker followed by their steps flat in the parent; ReadNodes uses the marker's stored count and
 * the shared stepsRead counter to find where a region ends.
 */
using AutoMate.Plugins;
using AutoMate.Utilities.v11;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Xml;

namespace AutoMate.Tasks.Serializers;

/// <summary>
/// Serializer for the AMTASK XML layout; it keeps no instance state, and its only fields are the
/// static CurrentWriteVersion and TabSpacing.
/// </summary>
public class DefaultTaskSerializer : TaskSerializer
{
    /// <summary>
    /// Stamped into the TASKVERSION attribute of the TASKINFO header that WriteTaskHeaders writes.
    /// </summary>
    static string CurrentWriteVersion = "10.0.0.32";

    /// <summary>
    /// Width in spaces given to one tab. Writers split an Indentation into Indentation / 7 tabs
    /// plus Indentation % 7 spaces, and readers expand each tab back into 7 spaces, so 16 is
    /// written as two tabs and two spaces and read back as 7 + 7 + 2 = 16. ReadFunction also uses
    /// it as a function's own Indentation.
    /// </summary>
    private static int TabSpacing = 7;

    /// <summary>
    /// Creates the attribute through the element's own document, so el must already belong to one;
    /// the value goes in through ToString, which is how the integer sizes and the attachment size
    /// reach the file.
    /// </summary>
    private static void AppendAttr(XmlElement el, string name, object value)
    {
        var attr = el.OwnerDocument.CreateAttribute(name);
        attr.Value = value != null ? value.ToString() : null;
        el.Attributes.Append(attr);
    }

    /// <summary>
    /// Appends a newline and two tabs, then the TASKINFO element carrying CurrentWriteVersion, to
    /// the AMTASKHEAD node.
    /// </summary>
    private void WriteTaskHeaders(XmlNode parent, Task task)
    {
        var doc = parent.OwnerDocument;

        var tasknode = doc.CreateElement("TASKINFO");

        parent.AppendChild(doc.CreateWhitespace(GetWhiteSpaceContent(2, 0)));

        parent.AppendChild(tasknode);
        AppendAttr(tasknode, "TASKVERSION", CurrentWriteVersion);
    }

    /// <summary>
    /// Adds a block's steps to parent in order, each after a newline and the step's Indentation in
    /// tabs and spaces. Regions are flattened into their parent, so they need no element of their
    /// own.
    /// </summary>
    private void WriteBlock(XmlNode parent, IStepBlock block, int blockLevel = 1)
    {
        var doc = parent.OwnerDocument;

        int i = 0;

        for (i = 0; i < block.Steps.Count; i++)
        {
            var step = block.Steps[i];
            XmlNode elemToAppend = null;

            if (step is ExecutableBlock executableBlock)
            {
                // Each block parses its stored markup in a document of its own; the recursive call
                // below builds the children in that document too, since it takes doc from this
                // element, and ImportNode further down copies the finished tree into the caller's
                // document.
                var xmldoc = new XmlDocument();
                try
                {
                    xmldoc.LoadXml(executableBlock.Aml);
                }
                catch
                {
                    // For example, markup cut down to an opening tag such as <AMIF ...> fails to
                    // parse, and the slash before its last '>' turns it into the empty element
                    // <AMIF .../>, into which the children are then written.
                    xmldoc.LoadXml(executableBlock.Aml.Insert(executableBlock.Aml.LastIndexOf('>'), "/"));
                }

                elemToAppend = xmldoc.DocumentElement;
                // A disabled block gets AM_ENABLED set to false, as a step does; an enabled one
                // drops the AM_ENABLED that its markup kept from the file.
                if (step.IsDisabled) ((XmlElement)elemToAppend).SetAttribute("AM_ENABLED", AmlUtilities.StringFromBoolean(false));
                else ((XmlElement)elemToAppend).RemoveAttribute("AM_ENABLED");

                // Children go inside the block's own element; the whitespace before each comes
                // from that child's own Indentation, not from how deep it is nested.
                WriteBlock(elemToAppend, executableBlock, blockLevel + 1);

                // The whitespace after the last child puts the block's closing tag on its own
                // line, under its opening tag.
                elemToAppend.AppendChild(xmldoc.CreateWhitespace(GetWhiteSpaceContent(step.Indentation / TabSpacing, step.Indentation % TabSpacing)));
            }
            else if (step is Region region)
            {
                // Write a newline, then the Indentation as the tabs and spaces it was read from
                parent.AppendChild(doc.CreateWhitespace(GetWhiteSpaceContent(step.Indentation / TabSpacing, step.Indentation % TabSpacing)));

                // Regions are special, we don't append an element to the parent, but rather
                // a comment that marks the start, recursively serialize the internals
                // The leading space sets the comment text apart from "<!--". The count from
                // GetInternalStepNumbers is stored in the comment so ReadNodes knows how many
                // steps after the marker belong to the region.
                var commentText = ' ' + Region.GenerateXmlNodeAml(region.Description, region.IsExpanded, GetInternalStepNumbers(region.Steps), region.RecordingId);
                var comment = doc.CreateComment(commentText);

                // Write a comment with the region info
                parent.AppendChild(comment);

                // Recursively write the internal steps
                WriteBlock(parent, region, blockLevel);

                // bail
                continue;

            }
            else if (step is Comment comment)
            {
                // The Body becomes the XML comment text as it is. When read back, a Body that
                // starts with a newline and ends with one (trailing spaces aside) is taken as a
                // disabled section, and one that Region.ParseXmlNodeAml accepts is taken as a
                // region.
                elemToAppend = doc.CreateComment(comment.Body);
            }
            else if (step is Label label)
            {
                // A label carries only LABELNAME; ReadNodes recognises the tag amlabel in any
                // letter case.
                var labelElem = doc.CreateElement("AMLABEL");
                AppendAttr(labelElem, "LABELNAME", label.Name);
                elemToAppend = labelElem;
            }
            else if (step is ExecutableStep executableStep)
            {
                // Unlike an ExecutableBlock, a step's Aml must parse as a complete element; a
                // LoadXml failure here is not caught and ends the whole write.
                var xdoc = new XmlDocument();
                xdoc.LoadXml(executableStep.Aml);
                elemToAppend = xdoc.DocumentElement;

                // Only the disabled case touches AM_ENABLED: the attribute is added when absent
                // and set to the false string; for an enabled step the stored markup is written
                // unchanged.
                if (step.IsDisabled)
                {
                    XmlAttribute xmlAttribute = null;
                    if (elemToAppend.Attributes != null)
                    {
                        xmlAttribute = elemToAppend.Attributes["AM_ENABLED"];
                    }

                    if (xmlAttribute == null)
                    {
                        xmlAttribute = xdoc.CreateAttribute("AM_ENABLED");
                        elemToAppend.Attributes.Append(xmlAttribute);
                    }

                    xmlAttribute.Value = AmlUtilities.StringFromBoolean(false);
                }
            }

            // A step of any type not handled above leaves elemToAppend null and is not written.
            if (elemToAppend != null)
            {
                // The Indentation is written as the tabs and spaces that ReadNodes reads it from.
                parent.AppendChild(doc.CreateWhitespace(GetWhiteSpaceContent(step.Indentation / TabSpacing, step.Indentation % TabSpacing)));
                // ImportNode makes a deep copy owned by doc, since a node created by another
                // XmlDocument cannot be appended here directly.
                parent.AppendChild(doc.ImportNode(elemToAppend, true));
            }

        }
    }

    /// <summary>
    /// Writes one AMFUNCTION element after a newline and one tab: NAME always, ACCESS and
    /// RETURNTYPE only for values other than the read defaults, each AMPARAMETER after a newline
    /// and two tabs, then the steps, then a newline and tab so the closing tag lines up.
    /// </summary>
    private void WriteFunction(XmlNode parent, Function function)
    {
        var doc = parent.OwnerDocument;

        parent.AppendChild(doc.CreateWhitespace(GetWhiteSpaceContent(1, 0)));

        // create element <AMFUNCTION>
        var funcElem = doc.CreateElement("AMFUNCTION");
        parent.AppendChild(funcElem);

        AppendAttr(funcElem, "NAME", function.Name);

        // ReadFunction takes an absent ACCESS as Public and an absent or unknown RETURNTYPE as
        // Nothing, so neither of those is written.
        if (function.Accessibility == AccessLevel.Private) AppendAttr(funcElem, "ACCESS", "private");
        if (function.ReturnType == AMVariableType.Variable) AppendAttr(funcElem, "RETURNTYPE", "variable");
        else if (function.ReturnType == AMVariableType.Array) AppendAttr(funcElem, "RETURNTYPE", "array");
        else if (function.ReturnType == AMVariableType.Dataset) AppendAttr(funcElem, "RETURNTYPE", "dataset");

        // create element <AMPARAMETERS>

        foreach (var param in function.Parameters)
        {
            funcElem.AppendChild(doc.CreateWhitespace(GetWhiteSpaceContent(2, 0)));
            var paramElem = doc.CreateElement("AMPARAMETER");
            funcElem.AppendChild(paramElem);

            AppendAttr(paramElem, "NAME", param.Name);
            AppendAttr(paramElem, "DESCRIPTION", param.Description);

            // No TYPE means Variable to ReadFunction, which compares these values without regard
            // to case.
            if (param.Type == AMVariableType.Array) AppendAttr(paramElem, "TYPE", "array");
            else if (param.Type == AMVariableType.Dataset) AppendAttr(paramElem, "TYPE", "dataset");

            // DEFAULT is left out when empty, and REQUIRED is written only as "NO" for optional
            // parameters, the one value ReadFunction matches with exact case.
            if (!string.IsNullOrEmpty(param.DefaultValue)) AppendAttr(paramElem, "DEFAULT", param.DefaultValue);

            if (param.IsOptional) AppendAttr(paramElem, "REQUIRED", "NO");
        }

        // Steps follow the AMPARAMETER elements inside the same AMFUNCTION; ReadNodes skips
        // AMPARAMETER children when it reads the steps back.
        WriteBlock(funcElem, function, 1);
        funcElem.AppendChild(doc.CreateWhitespace(GetWhiteSpaceContent(1, 0)));
    }

    /// <summary>
    /// Functions are written in the order task.Functions yields them, each as a direct child of
    /// AMTASK.
    /// </summary>
    private void WriteFunctions(XmlNode parent, Task task)
    {
        foreach (var f in task.Functions)
        {
            WriteFunction(parent, f);
        }
    }

    /// <summary>
    /// Writes one ATTACHMENTINFO per attachment into AMTASKHEAD, each after a newline and two tabs;
    /// the bytes go separately into ATTACHMENTSSET and are joined to these headers by ATTACHMENTID.
    /// </summary>
    private void WriteAttachmentHeaders(XmlNode parent, Task task)
    {
        var doc = parent.OwnerDocument;

        foreach (var a in task.Attachments)
        {
            var n = doc.CreateElement("ATTACHMENTINFO");
            parent.AppendChild(doc.CreateWhitespace(GetWhiteSpaceContent(2, 0)));
            parent.AppendChild(n);
            AppendAttr(n, "ATTACHMENTID", a.Uid);
            // Only the local path of SourceUri is stored; ReadAttachments rebuilds the Uri from
            // that path with new Uri.
            AppendAttr(n, "ATTACHMENTPATH", a.SourceUri.LocalPath);
            AppendAttr(n, "ATTACHMENTNAME", a.Name);
            AppendAttr(n, "ATTACHMENTDESCRIPTION", a.Description);
            // The date is stored as an OLE Automation number in local time, with a '.' for its
            // decimal point whatever the culture. ReadAttachments parses it back the same way.
            AppendAttr(n, "ATTACHMENTDATE", a.DateAttached.LocalDateTime.ToOADate().ToString(CultureInfo.InvariantCulture));
        }
    }

    /// <summary>
    /// Writes nothing, not even the ATTACHMENTSSET wrapper, when there are no attachments;
    /// otherwise one MIMEATTACHMENT per attachment with its id, ContentSize and Content.
    /// </summary>
    private void WriteAttachmentContents(XmlNode parent, Task task)
    {
        if (task.Attachments.Count < 1) return;

        var doc = parent.OwnerDocument;

        parent.AppendChild(doc.CreateWhitespace(GetWhiteSpaceContent(1, 0)));
        var retn = doc.CreateElement("ATTACHMENTSSET");
        parent.AppendChild(retn);

        foreach (var a in task.Attachments)
        {
            retn.AppendChild(doc.CreateWhitespace(GetWhiteSpaceContent(2, 0)));
            var e = doc.CreateElement("MIMEATTACHMENT");

            retn.AppendChild(e);
            AppendAttr(e, "ATTACHMENTID", a.Uid);
            AppendAttr(e, "ATTACHMENTSIZE", a.ContentSize);
            // Base64 keeps arbitrary bytes valid as XML text; ReadAttachments decodes the first
            // text child of the element.
            var xtb = doc.CreateTextNode(Convert.ToBase64String(a.Content));
            e.AppendChild(xtb);
        }

        retn.AppendChild(doc.CreateWhitespace(GetWhiteSpaceContent(2, 0)));

    }

    private void WriteWatches(XmlNode parent, Task task)
    {
    }

    /// <summary>
    /// Writes nothing when there are no variables. Otherwise each AMTASKVARIABLE always carries
    /// NAME, DESCRIPTION and DEFAULT, and carries TYPE, ACCESS and the sizes only when they are not
    /// Variable, not Public, or above zero.
    /// </summary>
    private void WriteVariables(XmlNode parent, Task task)
    {
        if (task.Variables.Count < 1) return;

        var doc = parent.OwnerDocument;

        parent.AppendChild(doc.CreateWhitespace(GetWhiteSpaceContent(1, 0)));

        var retn = doc.CreateElement("AMTASKVARIABLES");
        parent.AppendChild(retn);

        foreach (var v in task.Variables)
        {
            retn.AppendChild(doc.CreateWhitespace(GetWhiteSpaceContent(2, 0)));
            var varelem = doc.CreateElement("AMTASKVARIABLE");
            retn.AppendChild(varelem);
            AppendAttr(varelem, "NAME", v.Name);
            AppendAttr(varelem, "DESCRIPTION", v.Description);
            AppendAttr(varelem, "DEFAULT", v.DefaultValue);


            // Lowercasing the enum names gives "array" and "dataset", the exact strings
            // ReadVariables matches; it reads any other TYPE as Variable.
            if (v.Type != AMVariableType.Variable)
            { AppendAttr(varelem, "TYPE", v.Type.ToString().ToLower()); }

            // ReadVariables maps only "private" to Private and reads every other ACCESS value as
            // Public.
            if (v.Accessibility != AccessLevel.Public)
            { AppendAttr(varelem, "ACCESS", v.Accessibility.ToString().ToLower()); }

            // Sizes of zero or less are not written; ReadVariables sets a size only from an
            // attribute that int.TryParse accepts.
            if (v.XSize > 0)
            { AppendAttr(varelem, "XSIZE", v.XSize); }

            if (v.YSize > 0)
            { AppendAttr(varelem, "YSIZE", v.YSize); }

            if (v.ZSize > 0)
            { AppendAttr(varelem, "ZSIZE", v.ZSize); }
        }

        retn.AppendChild(doc.CreateWhitespace(GetWhiteSpaceContent(2, 0)));
    }

    /// <summary>
    /// Returns a newline followed by tabNumber tabs and then spaceNumber spaces: (2, 3) gives the
    /// newline, two tabs and three spaces, and (0, 0) the newline alone. Every CreateWhitespace
    /// call in this class takes its text from here, so each written node starts on a new line.
    /// </summary>
    private string GetWhiteSpaceContent(int tabNumber, int spaceNumber)
    {
        StringBuilder whiteSpace = new StringBuilder(Environment.NewLine);

        for (int k = 0; k < tabNumber; k++)
        {
            whiteSpace.Append("\t");
        }
        for (int k = 0; k < spaceNumber; k++)
        {
            whiteSpace.Append(" ");
        }

        return whiteSpace.ToString();
    }

    /// <summary>
    /// Reads in two passes: ATTACHMENTINFO headers under AMTASKHEAD create the attachments keyed by
    /// ATTACHMENTID, then each MIMEATTACHMENT fills in the Content of the attachment with the same
    /// id. The task receives the attachments only after both passes.
    /// </summary>
    private void ReadAttachments(System.Xml.XmlDocument xmlDoc, Task task)
    {
        var mimes = new Dictionary<string, Attachment>();

        // Load attachment headers
        var headers = xmlDoc.SelectNodes("//AMTASKHEAD/ATTACHMENTINFO");
        foreach (XmlNode header in headers)
        {
            var elem = (XmlElement)header;

            var attachment = new Attachment(elem.GetAttribute("ATTACHMENTID"))
            {
                SourceUri = new Uri(elem.GetAttribute("ATTACHMENTPATH")),
                Name = elem.GetAttribute("ATTACHMENTNAME"),
                Description = elem.GetAttribute("ATTACHMENTDESCRIPTION"),
                // A file saved where the decimal point is a comma is read the same way.
                DateAttached = DateTime.FromOADate(double.Parse(elem.GetAttribute("ATTACHMENTDATE").Replace(',', '.'), CultureInfo.InvariantCulture))
            };

            // A second header with an id already seen makes Add throw, and a MIMEATTACHMENT whose
            // id has no header makes the mimes[id] lookup below throw KeyNotFoundException.
            mimes.Add(attachment.Uid, attachment);
        }

        // Load mime data

        var mimeSet = xmlDoc.SelectNodes("//ATTACHMENTSSET/MIMEATTACHMENT");
        foreach (XmlNode mime in mimeSet)
        {
            if (mime is XmlWhitespace) continue;

            var mimeElem = mime as XmlElement;

            if (mimeElem != null)
            {
                var id = mimeElem.GetAttribute("ATTACHMENTID");

                if (id != null)
                {
                    // Only the first text child is decoded; an element with no text child leaves
                    // Content as the new Attachment has it.
                    foreach (XmlNode child in mime.ChildNodes)
                    {
                        var mimeData = child as XmlText;
                        if (mimeData != null)
                        {
                            mimes[id].Content = Convert.FromBase64String(mimeData.Value);
                            break;
                        }
                    }
                }
            }
        }

        // Add results to pipeline task

        foreach (var k in mimes.Keys)
        {
            task.Attachments.Add(mimes[k]);
        }
    }

    private void ReadWatches(System.Xml.XmlDocument xmlDoc, Task task)
    {
    }

    /// <summary>
    /// Builds one Variable per AMTASKVARIABLE element anywhere in the document by walking its
    /// attributes; unknown attribute names are ignored, and a missing attribute leaves the property
    /// as the new Variable has it. Names and values are matched with exact case here, unlike in
    /// ReadFunction.
    /// </summary>
    private void ReadVariables(System.Xml.XmlDocument xmlDoc, Task task)
    {

        var tasknodeVar = xmlDoc.SelectNodes("//AMTASKVARIABLES/AMTASKVARIABLE");
        foreach (XmlNode node in tasknodeVar)
        {
            var variable = new Variable();
            foreach (XmlAttribute nodeA in node.Attributes)
            {
                int i = 0;

                if (nodeA.Name == "NAME")
                {
                    variable.Name = nodeA.Value;
                }
                else if (nodeA.Name == "DESCRIPTION")
                {
                    variable.Description = nodeA.Value;
                }
                else if (nodeA.Name == "TYPE")
                {
                    // Any value other than "array" and "dataset", an empty one included, falls to
                    // Variable.
                    switch (nodeA.Value)
                    {
                        case "array":
                            variable.Type = AMVariableType.Array;
                            break;
                        case "dataset":
                            variable.Type = AMVariableType.Dataset;
                            break;
                        default:
                            variable.Type = AMVariableType.Variable;
                            break;
                    }
                }
                else if (nodeA.Name == "ACCESS")
                {
                    switch (nodeA.Value)
                    {
                        case "private":
                            variable.Accessibility = AccessLevel.Private;
                            break;
                        default:
                            variable.Accessibility = AccessLevel.Public;
                            break;
                    }
                }
                else if (nodeA.Name == "DEFAULT")
                {
                    variable.DefaultValue = nodeA.Value;
                }
                else if (nodeA.Name == "XSIZE")
                {
                    if (int.TryParse(nodeA.Value, out i))
                    {
                        variable.XSize = i;
                    }
                }
                else if (nodeA.Name == "YSIZE")
                {
                    if (int.TryParse(nodeA.Value, out i))
                    {
                        variable.YSize = i;
                    }
                }
                else if (nodeA.Name == "ZSIZE")
                {
                    if (int.TryParse(nodeA.Value, out i))
                    {
                        variable.ZSize = i;
                    }
                }
            }

            task.Variables.Add(variable);
        }

    }

    /// <summary>
    /// Builds a Function from one AMFUNCTION element: header attributes first, then AMPARAMETER
    /// children; the function is added to the task before its steps are read into it.
    /// </summary>
    private void ReadFunction(XmlElement fnNode, Task task, IPluginCoordinator pc)
    {
        var name = fnNode.GetAttribute("NAME");

        // A function's own Indentation is one tab's width, matching the single tab WriteFunction
        // puts before AMFUNCTION.
        var function = new Function() { Name = name, Indentation = TabSpacing };
        var access = fnNode.GetAttribute("ACCESS");
        if (string.Equals(access, "private", StringComparison.InvariantCultureIgnoreCase))
            function.Accessibility = AccessLevel.Private;
        else
            function.Accessibility = AccessLevel.Public;

        var returntype = fnNode.GetAttribute("RETURNTYPE");
        // These comparisons ignore case, so RETURNTYPE="Array" is read as Array; an absent
        // attribute gives an empty string from GetAttribute and falls through to Nothing.
        if (string.Equals(returntype, "variable", StringComparison.InvariantCultureIgnoreCase))
            function.ReturnType = AMVariableType.Variable;
        else if (string.Equals(returntype, "array", StringComparison.InvariantCultureIgnoreCase))
            function.ReturnType = AMVariableType.Array;
        else if (string.Equals(returntype, "dataset", StringComparison.InvariantCultureIgnoreCase))
            function.ReturnType = AMVariableType.Dataset;
        else
            function.ReturnType = AMVariableType.Nothing;

        // load the arguments
        var argsNodes = fnNode.SelectNodes("AMPARAMETER");
        // A relative name in SelectNodes finds only direct AMPARAMETER children, not ones nested
        // deeper.
        foreach (XmlElement argNode in argsNodes)
        {
            var arg = new FunctionParameter();
            arg.Name = argNode.GetAttribute("NAME");
            arg.Description = argNode.GetAttribute("DESCRIPTION");
            var type = argNode.GetAttribute("TYPE");
            if (string.Equals(type, "array", StringComparison.InvariantCultureIgnoreCase)) arg.Type = AMVariableType.Array;
            else if (string.Equals(type, "dataset", StringComparison.InvariantCultureIgnoreCase)) arg.Type = AMVariableType.Dataset;
            else arg.Type = AMVariableType.Variable;
            var dfault = argNode.GetAttribute("DEFAULT");
            if (!string.IsNullOrEmpty(dfault)) arg.DefaultValue = dfault;
            // Only the exact string "NO" makes a parameter optional; "no" does not.
            arg.IsOptional = string.Equals(argNode.GetAttribute("REQUIRED"), "NO");

            function.Parameters.Add(arg);
        }

        task.Functions.Add(function);

        // With stepsRead at zero and a count of int.MaxValue every child of the element is read,
        // the AMPARAMETER ones being skipped inside ReadNodes.
        int stepsRead = 0;
        ReadNodes(fnNode, 0, int.MaxValue, function, pc, ref stepsRead);
    }

    private void ReadFunctions(System.Xml.XmlDocument xmlDoc, Task task, IPluginCoordinator pc)
    {
        // clear existing functions
        task.Functions.Clear();


        // "//AMFUNCTION" selects AMFUNCTION elements at any depth, in document order, after any
        // existing functions were dropped above.
        var tasknodeFn = xmlDoc.SelectNodes("//AMFUNCTION");
        foreach (XmlElement node in tasknodeFn)
        {
            ReadFunction(node, task, pc);
        }

    }

    /// <summary>
    /// Loads nodes. Count is an absolute number, so if you are starting at node 25, but want to read two data nodes (excluding whitespace and a begin/end region, enter
    /// 4 for count.
    /// <code>
    ///  &lt;!-- region One --&gt; // start:  1
    ///  &lt;open&gt;
    ///  &lt;close&gt;
    ///  
    ///  &lt;!-- region Two --&gt; // start:  2
    ///  &lt;open&gt;     // steps read: 1
    ///  &lt;pause/&gt;  // steps read: 2
    ///  &lt;!-- endregion --&gt;  // steps read: 3
    ///  &lt;!-- endregion --&gt;  // steps read: 4  (this will end regardless of count)
    /// </code>
    /// 
    /// </summary>
    /// <param name="parent"></param>
    /// <param name="startIndex"></param>
    /// <param name="count"></param>
    /// <param name="block"></param>
    /// <returns>Number of child nodes processed</returns>
    private int ReadNodes(System.Xml.XmlNode parent, int startIndex, int count, IStepBlock block, IPluginCoordinator pc, ref int stepsRead)
    {
        // count arrives relative to the steps already read and becomes an absolute target for the
        // shared stepsRead counter: with stepsRead at 5 and a region holding 3, the loop stops
        // once stepsRead reaches 8. int.MaxValue is left as it is, since adding to it would wrap
        // to a negative target and end the loop at once.
        if (count != int.MaxValue)
        {
            count += stepsRead;
        }

        // Actual container to return
        int readsUsed = 0;
        // readsUsed counts child nodes visited, whitespace and comments included, so a caller that
        // started this call at i + 1 can jump past them; indent keeps the width of the last
        // whitespace node and is given to the next step.
        int indent = 0;

        for (int i = startIndex; i < parent.ChildNodes.Count && stepsRead < count; i++)
        {
            IStep step = null;

            XmlNode xmlNode = parent.ChildNodes[i];

            if (xmlNode.NodeType == XmlNodeType.Whitespace)
            {
                // Indentation is measured from the last newline in the node: for a newline, two
                // tabs and two spaces, the newline is removed, each tab becomes TabSpacing spaces,
                // and the length 7 + 7 + 2 = 16 is the indent. A node without a newline is
                // measured whole.
                indent = xmlNode.Value.LastIndexOf(Environment.NewLine);
                if (indent < 0)
                {
                    indent = 0; // if nothing was found, nothing was set
                }
                var subSpace = xmlNode.Value.Substring(indent).Replace(Environment.NewLine, string.Empty).Replace("\t", new string(' ', TabSpacing));
                indent = subSpace.Length;
            }
            else if (xmlNode is XmlComment comment)
            {
                //recurse process disabled section
                if (xmlNode.InnerText.StartsWith(Environment.NewLine) && xmlNode.InnerText.TrimEnd(' ').EndsWith(Environment.NewLine))
                {
                    // The comment's text is parsed as markup of disabled steps, which
                    // ReadDisabledNodes adds straight to block with their own indentation; no step
                    // is created here for the comment itself.
                    ReadDisabledNodes(xmlNode.InnerText.Trim(), block, pc, ref stepsRead);
                }
                else
                {
                    //possible region
                    try
                    {
                        (string Description, bool IsExpanded, int InternalCount, string RecordingId) regionInfo = Region.ParseXmlNodeAml(comment.Data);

                        var childCount = regionInfo.InternalCount;
                        var region = new Region(block)
                        {
                            Description = regionInfo.Description,
                            IsExpanded = regionInfo.IsExpanded,
                            RecordingId = regionInfo.RecordingId
                        };
                        // The inner call starts after the marker and reads until InternalCount
                        // more steps are counted, returning the child nodes it visited, which
                        // moves i past the region's content. For children [marker, ws, A, ws, B,
                        // ws, C] with a count of 2, it visits ws, A, ws, B and returns 4, i moves
                        // from the marker to B, and the next pass starts at the whitespace before
                        // C.
                        var reads = ReadNodes(parent, i + 1, childCount, region, pc, ref stepsRead);
                        i += reads;
                        readsUsed += reads;
                        // The region is added after its content, and the stepsRead increment for
                        // it below makes a region count as one step plus its content, as
                        // GetInternalStepNumbers counts it.
                        step = region;
                    }
                    catch (Exception)
                    {
                        // Any exception from ParseXmlNodeAml, or from reading the region's
                        // content, turns the comment into a plain Comment step holding its text.
                        step = new Comment(block) { Body = comment.Data };
                    }
                }
            }
            else if (xmlNode is XmlElement elem)
            {
                if (string.Equals(elem.Name, "AMPARAMETER", StringComparison.InvariantCultureIgnoreCase))
                {
                    // AMPARAMETER children of an AMFUNCTION were already read by ReadFunction, so
                    // they make no step but still count as visited.
                    readsUsed++;
                    continue;
                }

                var name = xmlNode.Name;
                if (string.Equals(name, "amlabel", StringComparison.InvariantCultureIgnoreCase))
                {
                    step = new Label(block) { Name = elem.GetAttribute("LABELNAME") };
                }
                else
                {
                    // GetAttribute gives an empty string when ACTIVITY is absent, which selects
                    // the action's DefaultActivity below.
                    var activityId = elem.GetAttribute("ACTIVITY");

                    // AMELSE and AMCASE have no tag of their own. They are looked up as activities
                    // of AMIF and AMSELECTCASE.
                    if (string.Equals(name, "amelse", StringComparison.InvariantCultureIgnoreCase))
                    {
                        name = "AMIF";
                        activityId = "amelse";
                    }
                    else if (string.Equals(name, "amcase", StringComparison.InvariantCultureIgnoreCase))
                    {
                        name = "AMSELECTCASE";
                        activityId = "amcase";
                    }

                    ActivityInfo activity = null;

                    // Only the first action whose Tag matches is used. Its DefaultActivity is
                    // taken when no id is given, and an Activities entry whose id matches without
                    // case replaces it; when an id is given but matches no entry, no activity is
                    // found.
                    foreach (var action in pc.GetActionInstances())
                    {
                        if (string.Equals(action.Tag, name, StringComparison.InvariantCultureIgnoreCase))
                        {
                            if (string.IsNullOrEmpty(activityId)) activity = action.DefaultActivity;
                            foreach (var actInfo in action.Activities)
                            {
                                if (string.Equals(actInfo.Id, activityId, StringComparison.InvariantCultureIgnoreCase))
                                {
                                    activity = actInfo; break;
                                }
                            }
                            break;
                        }
                    }

                    if (activity == null)
                    {
                        // An element with no matching action or activity makes no step, so it is
                        // missing from the loaded task and from anything saved from it.
                        System.Diagnostics.Debug.WriteLine($"Could not find activity for {name}/{activityId}");
                    }
                    else
                    {
                        var activityAttribute = AmPluginComponent.GetFirstAttribute<ActivityAttribute>(activity.GetType());
                        switch (activityAttribute.Type)
                        {
                            // An Expression activity also leaves step null, so such an element
                            // adds no step.
                            case ActivityType.Expression:
                                break;

                            case ActivityType.Branch:
                            case ActivityType.Compound:
                            case ActivityType.Loop:
                                {
                                    // The block keeps only the element's opening markup:
                                    // everything from the first appearance of InnerXml onward is
                                    // cut off. WriteBlock then adds the closing slash back if it
                                    // needs one. A block with no content keeps its whole element.
                                    var subblockRoot = new ExecutableBlock(block, xmlNode.InnerXml.Length == 0 ? xmlNode.OuterXml : xmlNode.OuterXml.Remove(xmlNode.OuterXml.IndexOf(xmlNode.InnerXml)));
                                    // The block is counted here, before its children, and again
                                    // when it is added below, so a block with two child steps adds
                                    // 4 to stepsRead; GetInternalStepNumbers counts blocks the
                                    // same way.
                                    stepsRead++;
                                    // The children are read from xmlNode, not from parent, so the
                                    // position in the parent's list moves on by this node alone.
                                    ReadNodes(xmlNode, 0, int.MaxValue, subblockRoot, pc, ref stepsRead);

                                    step = subblockRoot;
                                    break;
                                }

                            case ActivityType.Execute:
                            default:
                                // Execute and every other activity type keep the element's full
                                // outer markup, attributes and children included, as the step's
                                // Aml.
                                step = new ExecutableStep(block, xmlNode.OuterXml);
                                break;
                        }
                    }
                }

                if (step != null)
                {
                    var enabled = elem.GetAttribute("AM_ENABLED");
                    // A step is disabled only when AM_ENABLED is present and
                    // BooleanFromStringValue reads it as false; a missing attribute means enabled.
                    step.IsDisabled = !string.IsNullOrEmpty(enabled) && !AmlUtilities.BooleanFromStringValue(enabled, false);
                }
            }


            if (step != null)
            {
                // indent is what the last whitespace node left; a region step gets the whitespace
                // before its marker, since the nested call keeps an indent of its own.
                step.Indentation = indent;
                block.Steps.Add(step);
                stepsRead++;
            }

            readsUsed++;
        }

        // The return is the number of child nodes visited, not steps; the step total lives in
        // stepsRead.
        return readsUsed;
    }

    /// <summary>
    /// Parses the text of a disabled-section comment as XML under a DisabledSection root, keeping
    /// whitespace so indentation can be measured, and adds each step it builds to block marked
    /// disabled. It follows ReadNodes but has no step limit, and it reads the content of blocks and
    /// regions through ReadNodes itself.
    /// </summary>
    private int ReadDisabledNodes(string innerText, IStepBlock block, IPluginCoordinator pc, ref int stepsRead)
    {
        // placing contents in whitespace preserved xml doc
        // so we can read into an ATASK steps down to elements
        var readsUsed = 0;
        // The comment can hold several sibling elements, which form a parsable document only under
        // one root.
        innerText = $"<DisabledSection>{innerText}</DisabledSection>";

        var xmldoc = new XmlDocument();
        xmldoc.PreserveWhitespace = true;
        var indent = 0;

        try
        { xmldoc.LoadXml(innerText); }
        catch (Exception)
        {
            // A parse error goes up through ReadNodes, which has no handler for it, so it ends the
            // load unless a caller catches it, as Read(string, pc) does.
            throw;
        }

        XmlNode startNode = xmldoc.SelectSingleNode("//DisabledSection");

        for (var i = 0; i < startNode.ChildNodes.Count; i++)
        {
            IStep step = null;

            XmlNode xmlNode = startNode.ChildNodes[i];

            if (xmlNode.NodeType == XmlNodeType.Whitespace)
            {
                indent = xmlNode.Value.LastIndexOf(Environment.NewLine);
                if (indent < 0)
                {
                    indent = 0; // if nothing was found, nothing was set
                }
                var subSpace = xmlNode.Value.Substring(indent).Replace(Environment.NewLine, string.Empty).Replace("\t", new string(' ', TabSpacing));
                indent = subSpace.Length;
            }
            else if (xmlNode is XmlComment comment)
            {
                //recurse process disabled section
                if (xmlNode.InnerText.StartsWith(Environment.NewLine) && xmlNode.InnerText.TrimEnd(' ').EndsWith(Environment.NewLine))
                {
                    i += ReadDisabledNodes(xmlNode.InnerText.Trim(), block, pc, ref stepsRead);
                }
                else
                {
                    //possible region
                    try
                    {
                        (string Description, bool IsExpanded, int InternalCount, string RecordingId) regionInfo = Region.ParseXmlNodeAml(comment.Data);

                        var childCount = regionInfo.InternalCount;
                        var region = new Region(block)
                        {
                            Description = regionInfo.Description,
                            IsExpanded = regionInfo.IsExpanded,
                            RecordingId = regionInfo.RecordingId
                        };
                        // The region's count is read by ReadNodes, so the steps inside it are
                        // marked disabled here, as the region itself is below.
                        var reads = ReadNodes(startNode, i + 1, childCount, region, pc, ref stepsRead);
                        foreach (var regionStep in region.Steps) regionStep.IsDisabled = true;
                        i += reads;
                        readsUsed += reads;

                        step = region;
                    }
                    catch (Exception)
                    {
                        step = new Comment(block) { Body = comment.Data };
                    }
                }
            }
            else if (xmlNode is XmlElement elem)
            {
                if (string.Equals(elem.Name, "AMPARAMETER", StringComparison.InvariantCultureIgnoreCase))
                {
                    readsUsed++;
                    continue;
                }

                var name = xmlNode.Name;
                if (string.Equals(name, "amlabel", StringComparison.InvariantCultureIgnoreCase))
                {
                    step = new Label(block) { Name = elem.GetAttribute("LABELNAME") };
                }
                else
                {
                    var activityId = elem.GetAttribute("ACTIVITY");

                    if (string.Equals(name, "amelse", StringComparison.InvariantCultureIgnoreCase))
                    {
                        name = "AMIF";
                        activityId = "amelse";
                    }
                    else if (string.Equals(name, "amcase", StringComparison.InvariantCultureIgnoreCase))
                    {
                        name = "AMSELECTCASE";
                        activityId = "amcase";
                    }

                    ActivityInfo activity = null;

                    foreach (var action in pc.GetActionInstances())
                    {
                        if (string.Equals(action.Tag, name, StringComparison.InvariantCultureIgnoreCase))
                        {
                            if (string.IsNullOrEmpty(activityId)) activity = action.DefaultActivity;
                            foreach (var actInfo in action.Activities)
                            {
                                if (string.Equals(actInfo.Id, activityId, StringComparison.InvariantCultureIgnoreCase))
                                {
                                    activity = actInfo; break;
                                }
                            }
                            break;
                        }
                    }

                    if (activity == null)
                    {
                        System.Diagnostics.Debug.WriteLine($"Could not find activity for {name}/{activityId}");
                    }
                    else
                    {
                        var activityAttribute = AmPluginComponent.GetFirstAttribute<ActivityAttribute>(activity.GetType());
                        switch (activityAttribute.Type)
                        {
                            case ActivityType.Expression:
                                break;

                            case ActivityType.Branch:
                            case ActivityType.Compound:
                            case ActivityType.Loop:
                                {
                                    var subblockRoot = new ExecutableBlock(block, xmlNode.InnerXml.Length == 0 ? xmlNode.OuterXml : xmlNode.OuterXml.Remove(xmlNode.OuterXml.IndexOf(xmlNode.InnerXml)));
                                    stepsRead++;
                                    // The block's children are read by ReadNodes, which takes
                                    // their disabled state from their own AM_ENABLED attributes;
                                    // only the block step itself is marked disabled below.
                                    ReadNodes(xmlNode, 0, int.MaxValue, subblockRoot, pc, ref stepsRead);

                                    step = subblockRoot;
                                    break;
                                }

                            case ActivityType.Execute:
                            default:
                                step = new ExecutableStep(block, xmlNode.OuterXml);
                                break;
                        }
                    }
                }
            }


            if (step != null)
            {
                step.Indentation = indent;
                // Every step built from the section is disabled, whatever its AM_ENABLED attribute
                // says.
                step.IsDisabled = true;
                block.Steps.Add(step);
                stepsRead++;
            }

            readsUsed++;
        }

        return readsUsed;
    }

    /// <summary>
    /// Counts the steps ReadNodes will add to stepsRead for this list: one per step, plus the
    /// nested steps of any block, plus one more for an ExecutableBlock, which ReadNodes counts both
    /// before and after its children. A region holding a step and a loop block with two steps gives
    /// 1 + (1 + 2 + 1) = 5.
    /// </summary>
    private int GetInternalStepNumbers(List<IStep> steps)
    {
        int internalNum = 0;
        foreach (var step in steps)
        {
            // The writer writes no element for an EndRegion, so it is not counted.
            if (step is EndRegion) continue;
            internalNum++; //content

            if (step is IStepBlock block)
            {
                internalNum += GetInternalStepNumbers(block.Steps); //internal content

                if (step is ExecutableBlock) // region y-node
                {
                    internalNum++;
                }
            }
        }

        return internalNum;
    }

    /// <summary>
    /// Password protection is not available in this serializer; this call, like DecryptAML, always
    /// throws NotSupportedException.
    /// </summary>
    public override void EncryptAML(Task task, string Password)
    {
        throw new NotSupportedException();
    }

    /// <summary>
    /// Builds the document from a fixed skeleton loaded with PreserveWhitespace, so the whitespace
    /// nodes the writers add survive into the output. The header gets TASKINFO and the attachment
    /// headers, then variables, functions and attachment contents follow as children of AMTASK in
    /// that order. InnerXml returns the markup without an XML declaration, since the skeleton has
    /// none.
    /// </summary>
    public override string Serialize(Task task)
    {
        var doc = new XmlDocument { PreserveWhitespace = true };
        doc.LoadXml($"<AMTASK>{Environment.NewLine}\t<AMTASKHEAD></AMTASKHEAD></AMTASK>");

        var AmtaskElem = doc.DocumentElement;
        XmlNode taskHeader = doc.SelectSingleNode("//AMTASKHEAD");
        WriteTaskHeaders(taskHeader, task);
        WriteAttachmentHeaders(taskHeader, task);
        WriteWatches(taskHeader, task);

        // Puts </AMTASKHEAD> on a new line one tab in.
        taskHeader.AppendChild(doc.CreateWhitespace(GetWhiteSpaceContent(1, 0)));

        WriteVariables(AmtaskElem, task);
        WriteFunctions(AmtaskElem, task);
        WriteAttachmentContents(AmtaskElem, task);


        AmtaskElem.AppendChild(doc.CreateWhitespace(GetWhiteSpaceContent(0, 0)));

        var retn = doc.InnerXml;

        return retn;
    }

    public override void WriteAs(Task task, Uri uri)
    {
        // The file at the Uri's local path receives the same string Serialize returns.
        FileUtilities.WriteAllText(uri.LocalPath, Serialize(task));
    }

    /// <summary>
    /// Writes the given steps as bare markup with no root: they are placed in a new Function so
    /// WriteBlock can walk them, written under a temporary PasteSection element, and that element's
    /// inner markup is returned, each step preceded by its indentation whitespace.
    /// </summary>
    public override string Serialize(List<BaseStep> steps)
    {
        var retn = new StringBuilder();

        // The steps are written as a function's steps, in the markup that Read(stepsAML, pc)
        // pastes back.
        var stepsBlock = new Function();
        foreach (var x in steps)
        {
            stepsBlock.Steps.Add(x);
        }

        var doc = new XmlDocument { PreserveWhitespace = true };
        doc.LoadXml("<PasteSection/>");
        WriteBlock(doc.DocumentElement, stepsBlock);
        retn.Append(doc.DocumentElement.InnerXml);

        return retn.ToString();
    }

    public override void DecryptAML(Task task, string Password, IPluginCoordinator pc)
    {
        throw new NotSupportedException();
    }

    public override Task Read(Uri uri, IPluginCoordinator pc, bool ForRuntime = false)
    {
        // Resolves to the private two-argument Read, not to this method, because C# prefers an
        // overload that needs no default argument.
        return Read(uri, pc);
    }

    public override Task ReadRuntime(Uri uri, IPluginCoordinator pc)
    {
        // Here we load the steps as per normal
        return Read(uri, pc);
    }

    /// <summary>
    /// PreserveWhitespace must be set before LoadXml: without it the whitespace nodes between steps
    /// are dropped and ReadNodes gives every step an Indentation of 0.
    /// </summary>
    public override Task Deserialize(string AML, IPluginCoordinator pc)
    {
        var task = new Task();

        var taskXmlDoc = new XmlDocument();
        taskXmlDoc.PreserveWhitespace = true;
        taskXmlDoc.LoadXml(AML);

        LoadSections(taskXmlDoc, task, pc);

        return task;
    }

    /// <summary>
    /// Fills the task from a parsed document: attachments, then variables, then functions with
    /// their steps; only the function pass needs pc, to map tags to activities.
    /// </summary>
    void LoadSections(XmlDocument taskXmlDoc, Task task, IPluginCoordinator pc)
    {
        ReadWatches(taskXmlDoc, task);
        ReadAttachments(taskXmlDoc, task);
        ReadVariables(taskXmlDoc, task);
        ReadFunctions(taskXmlDoc, task, pc);
    }

    /// <summary>
    /// Loads as Deserialize does, but from the Uri's local path, and records the Uri on the task,
    /// which TaskSerializer.Write uses as the save location.
    /// </summary>
    private Task Read(Uri uri, IPluginCoordinator pc)
    {
        var task = new Task() { Uri = uri };

        var taskXmlDoc = new XmlDocument();
        taskXmlDoc.PreserveWhitespace = true;
        taskXmlDoc.Load(uri.LocalPath);

        LoadSections(taskXmlDoc, task, pc);

        return task;
    }

    /// <summary>
    /// Reads markup from Serialize(List&lt;BaseStep&gt;) back into steps. The text is wrapped in a
    /// PasteSection root so several top-level steps parse as one document, and whitespace is kept
    /// for indentation.
    /// </summary>
    public override List<IStep> Read(string stepsAML, IPluginCoordinator pc)
    {
        var rootBlock = new Function();
        stepsAML = $"<PasteSection>{stepsAML}</PasteSection>";

        // placing contents in another root element to load them in ATasks xmlDoc
        var taskXmlDoc = new XmlDocument();
        taskXmlDoc.PreserveWhitespace = true;
        int steps = 0;

        // Any exception, from malformed markup or while reading steps, is swallowed; the steps
        // read before it, possibly none, are returned.
        try
        {
            taskXmlDoc.LoadXml(stepsAML);

            XmlNode startNode = taskXmlDoc.SelectSingleNode("//PasteSection");

            ReadNodes(startNode, 0, int.MaxValue, rootBlock, pc, ref steps);
        }
        catch
        {
        };

        // The list is the Steps of a new Function that served only as the steps' parent while
        // reading.
        return rootBlock.Steps;
    }
}
