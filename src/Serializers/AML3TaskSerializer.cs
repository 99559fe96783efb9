/*
 * Converts a task object model to and from an XML markup and converts lists of steps to and from
 * pasteable fragments. Serialize builds a root element holding a TaskInfo header, then optional
 * ManagedTask settings, variables, functions (or their encrypted text) and attachments, and writes
 * the result as indented UTF-8 text. Read, ReadRuntime and Deserialize load that markup, mark the
 * task versioned when "AM_VERSIONID" appears anywhere, and let LoadSections fill the task section
 * by section. Function steps are stored as a flat run of sibling elements, and
 * ReadNodesSequentially rebuilds their nesting with a stack of open blocks and indentation taken
 * from the whitespace between them. The instance field RegionsAsComments is set at the start of
 * each read and consulted while steps are rebuilt, so reads on one instance share that state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using AutoMate.Constructs.v11;
using AutoMate.Plugins;
using AutoMate.Utilities.v11;

namespace AutoMate.Tasks.Serializers {
    /// <summary>
    /// Every element and attribute name written or looked up passes through cs, so the writer and
    /// the reader agree on name casing. Unlike most of the static members, RegionsAsComments is per
    /// instance and is overwritten by each read call.
    /// </summary>
    public class AML3TaskSerializer : TaskSerializer {
        /// <summary>
        /// When true, AMREGION and AMENDREGION elements come back as Comment steps with a "*RUNTIME
        /// ..." body instead of Region and EndRegion blocks. LoadSections copies its CommentRegions
        /// argument here, and Read(string, pc) resets it to false before parsing.
        /// </summary>
        private bool RegionsAsComments = false;

        #region static members
        /// <summary>
        /// Written as the AMLVersion attribute of the Version header; ReadTaskHeaders reads
        /// TaskVersion and MinVersion from that element but not this value.
        /// </summary>
        private static string AMLVersion = "3.0";
        /// <summary>
        /// Used as the Indentation of every Function that ReadFunction creates.
        /// </summary>
        private static int TabSpacing = 0;
        /// <summary>
        /// While true, cs returns its argument unchanged; if false, every name sent through cs,
        /// including XPath strings, is upper-cased on both the write and the read side.
        /// </summary>
        private static bool MixedCase = true;
        /// <summary>
        /// Used by IsAttributeStringValueEqual, so enum-like attribute values such as "Success" and
        /// "success" compare equal.
        /// </summary>
        private static StringComparison AttributeValueComparionType = StringComparison.InvariantCultureIgnoreCase;
        /// <summary>
        /// Used when matching element names such as amlabel, amregion, amelse and amcase, and the
        /// "goto" activity of a label, so those match in any letter case.
        /// </summary>
        private static StringComparison AttributeNameComparionType = StringComparison.InvariantCultureIgnoreCase;

        /// <summary>
        /// Casing hook for markup names; the reader also applies it to each attribute name it finds
        /// before comparing, so both sides of a comparison go through the same transform.
        /// </summary>
        private string cs(string ToTransform) {
            if (!MixedCase)
                return ToTransform.ToUpper();
            else
                return ToTransform;
        }
        /// <summary>
        /// Converts to UTC and formats with the sortable "s" pattern plus a literal "Z", so
        /// fractional seconds are not written and do not survive a round trip.
        /// </summary>
        private string AML3DateTimeString(DateTime dt) {
            return dt.ToUniversalTime().ToString("s") + "Z";
        }
        /// <summary>
        /// Same format as the DateTime overload; an offset value is normalised to UTC first, so the
        /// written text carries no offset other than "Z".
        /// </summary>
        private string AML3DateTimeString(DateTimeOffset dt) {
            return dt.ToUniversalTime().ToString("s") + "Z";
        }
        /// <summary>
        /// Reads the "Z"-suffixed text written by AML3DateTimeString; the parsed DateTimeOffset
        /// carries a zero offset.
        /// </summary>
        private DateTimeOffset DateTimeOffsetFromAML3String(string AML3DateTimeString) {
            return DateTimeOffset.Parse(AML3DateTimeString);
        }
        /// <summary>
        /// DateTime.Parse on text ending in "Z" returns the instant converted to local time, so
        /// LastRunDate is read back as local time even though it was written as UTC.
        /// </summary>
        private DateTime DateTimeFromAML3String(string AML3DateTimeString) {
            return DateTime.Parse(AML3DateTimeString);
        }

        private string EscapeCommentBody(string CommentBody) {
            // XML comments cannot contain "--" or end in "-", so every hyphen is written as
            // "&#45;" and restored by UnescapeCommentBody on read.
            if (CommentBody.IndexOf('-') > -1)
                return CommentBody.Replace("-", "&#45;");
            else
                return CommentBody;
        }
        /// <summary>
        /// Applied to every comment body read back, including the synthetic region comment bodies
        /// built by ReadNodesSequentially, so each "&amp;#45;" in a body becomes a hyphen again.
        /// </summary>
        private string UnescapeCommentBody(string CommentBody) {
            return CommentBody.Replace("&#45;", "-");
        }

        /// <summary>
        /// Takes any object and writes its ToString text, which lets integers such as TaskTimeout,
        /// XSize or ErrorCode be passed straight in; a null value is passed on as a null attribute
        /// value.
        /// </summary>
        private static void AppendAttr(XmlElement el, string name, object value) {
            XmlAttribute newAttr = el.OwnerDocument.CreateAttribute(name);
            newAttr.Value = (value != null ? value.ToString() : null);
            el.Attributes.Append(newAttr);
        }
        /// <summary>
        /// Fills the TaskInfo element with a Version element carrying three attributes and, only
        /// when MetaGuid is non-empty, a MetaGuid element whose Value attribute ReadTaskHeaders
        /// reads back.
        /// </summary>
        private void WriteTaskHeaders(XmlNode parent, Task task) {
            XmlDocument elementDoc = parent.OwnerDocument;
            XmlElement el = elementDoc.CreateElement(cs("Version"));
            el.SetAttribute(cs("TaskVersion"), task.TaskVersionString);
            el.SetAttribute(cs("MinVersion"), task.MinVersionString);
            el.SetAttribute(cs("AMLVersion"), AMLVersion);
            parent.AppendChild(el);

            if (!String.IsNullOrEmpty(task.MetaGuid)) {
                XmlElement metaNode = elementDoc.CreateElement(cs("MetaGuid"));
                metaNode.SetAttribute(cs("Value"), task.MetaGuid);
                parent.AppendChild(metaNode);
            }
        }
        /// <summary>
        /// Marks a step element as disabled by setting AM_ENABLED to the false form, reusing the
        /// attribute if the step markup already has one. Enabled steps get no attribute here, and
        /// the reader treats a missing AM_ENABLED as enabled.
        /// </summary>
        private void ApplyStepDisabledAttribute(XmlDocument elementDoc, XmlNode node) {
            XmlAttribute aAttribute = null;
            if (node.Attributes != null) {
                aAttribute = node.Attributes["AM_ENABLED"];
            }
            if (aAttribute == null) {
                aAttribute = elementDoc.CreateAttribute("AM_ENABLED");
                node.Attributes.Append(aAttribute);
            }
            aAttribute.Value = AmlUtilities.StringFromBoolean(false);
        }
        /// <summary>
        /// Does nothing for unversioned tasks. For a Comment step the version id is appended to the
        /// comment text as "AM_VERSIONID=&lt;id&gt;", because a comment node cannot hold
        /// attributes; for any other node it goes into an AM_VERSIONID attribute.
        /// ReadNodesSequentially strips both forms back out.
        /// </summary>
        private void ApplyStepIdAttribute(XmlNode node, IStep step, bool isVersioned) {
            if (isVersioned) {
                if (step is Comment) {
                    // Cuts off any earlier id suffix so that writing the same comment twice does
                    // not stack ids: "note AM_VERSIONID=12" splits into "note " and "12", the text
                    // becomes "note ", and the current VersionId is then appended.
                    if (node.InnerText.Contains("AM_VERSIONID")) {
                        string[] splitString = node.InnerText.Split(new string[] { "AM_VERSIONID=" }, StringSplitOptions.None);
                        node.InnerText = splitString[0];
                    }
                    // add id to the end..
                    node.InnerText += String.Format("{0}={1}", "AM_VERSIONID", step.VersionId);
                } else {
                    XmlAttribute aAttribute = null;
                    if (node.Attributes != null) {
                        aAttribute = node.Attributes["AM_VERSIONID"];
                    }
                    if (aAttribute == null) {
                        aAttribute = node.OwnerDocument.CreateAttribute("AM_VERSIONID");
                        node.Attributes.Append(aAttribute);
                    }
                    aAttribute.Value = step.VersionId;
                }
            }
        }
        /// <summary>
        /// Writes a block's steps in order as sibling nodes of parent. Nested blocks are flattened:
        /// the children of an ExecutableBlock or Region are written after the block's own element
        /// at the same level, not inside it, and the reader rebuilds the nesting from block start
        /// and end activities. Each node is preceded by a whitespace node of a newline plus
        /// Indentation spaces, which the reader turns back into the step's Indentation. The type
        /// tests run in this order, so a step matching more than one is handled by the first.
        /// </summary>
        private void WriteBlock(XmlNode parent, IStepBlock block, bool isVersioned, int blockLevel = 1) {
            XmlDocument elementDoc = parent.OwnerDocument;
            for (int i = 0; i < block.Steps.Count; i++) {
                var step = block.Steps[i];
                XmlNode el = null;

                if (step is ExecutableBlock) {
                    ExecutableBlock eb = (ExecutableBlock)step;
                    var tmpDoc = new XmlDocument();

                    // An ExecutableBlock whose Aml is empty is not written at all, and neither are
                    // its child steps.
                    if (!String.IsNullOrEmpty(eb.Aml)) {
                        // Block markup may be only an opening tag, which does not parse on its
                        // own; the retry inserts "/" before the last '>' to make it self-closing,
                        // so "<AMLOOP TOTALLOOPS=\"3\">" becomes "<AMLOOP TOTALLOOPS=\"3\"/>". If
                        // that also fails, the exception leaves WriteBlock.
                        try {
                            tmpDoc.LoadXml(eb.Aml);
                        } catch {
                            tmpDoc.LoadXml(eb.Aml.Insert(eb.Aml.LastIndexOf('>'), "/"));
                        }
                        // A disabled block is written only as its own element, through the shared
                        // tail below with AM_ENABLED set to false; its child steps are not
                        // recursed into here. On read a disabled block is not opened as a
                        // container, so any steps that follow stay in the outer block.
                        if (eb.IsDisabled) {
                            el = tmpDoc.DocumentElement;
                            ApplyStepDisabledAttribute(tmpDoc, el);
                        } else {
                            // The enabled branch writes its own whitespace, id and imported
                            // element and leaves el null so that the shared tail below is skipped;
                            // its children then follow as further siblings through the recursive
                            // call.
                            parent.AppendChild(elementDoc.CreateWhitespace(GetWhiteSpaceContent(0, step.Indentation)));
                            XmlNode node = tmpDoc.DocumentElement;
                            ApplyStepIdAttribute(node, step, isVersioned);
                            parent.AppendChild(elementDoc.ImportNode(node, true));
                            WriteBlock(parent, eb, isVersioned, blockLevel + 1);
                        }
                    }
                } else if (step is Region) {
                    // Regions are rebuilt from their properties rather than from stored markup:
                    // NAME always, COLLAPSED only when the region is not expanded, RECORDINGID
                    // only when set. The children are written after it with the same blockLevel.
                    var region = (Region)step;
                    var regionNode = elementDoc.CreateElement("AMREGION");
                    AppendAttr(regionNode, cs("NAME"), region.Description);
                    if (!region.IsExpanded)
                        AppendAttr(regionNode, cs("COLLAPSED"), AmlUtilities.YesNoStringFromBoolean(true, false));
                    if (!String.IsNullOrEmpty(region.RecordingId)) {
                        AppendAttr(regionNode, cs("RECORDINGID"), region.RecordingId);
                    }
                    parent.AppendChild(elementDoc.CreateWhitespace(GetWhiteSpaceContent(0, step.Indentation)));
                    ApplyStepIdAttribute(regionNode, step, isVersioned);
                    parent.AppendChild(regionNode);
                    WriteBlock(parent, region, isVersioned, blockLevel);
                } else if (step is EndRegion) {
                    // The end marker carries only the optional RECORDINGID; nothing else of the
                    // EndRegion step is written.
                    var endRegion = (EndRegion)step;
                    var endRegionNode = elementDoc.CreateElement("AMENDREGION");
                    if (!String.IsNullOrEmpty(endRegion.RecordingId)) {
                        endRegionNode.SetAttribute("RECORDINGID", endRegion.RecordingId);
                    }
                    el = endRegionNode;

                } else if (step is Comment) {
                    // The body is escaped here, and the shared tail then appends the version id to
                    // the comment text for versioned tasks.
                    var comment = (Comment)step;
                    el = elementDoc.CreateComment(EscapeCommentBody(comment.Body));
                } else if (step is ExecutableStep) {
                    ExecutableStep eaStep = (ExecutableStep)step;

                    // Whitespace inside the step's stored markup is kept as written. Malformed
                    // step Aml makes LoadXml throw, which ends the whole serialization.
                    XmlDocument tmpDoc = new XmlDocument();
                    tmpDoc.PreserveWhitespace = true;
                    tmpDoc.LoadXml(eaStep.Aml);
                    el = tmpDoc.DocumentElement;
                    if (step.IsDisabled)
                        ApplyStepDisabledAttribute(tmpDoc, el);
                }
                // The id and whitespace are applied before ImportNode, because ImportNode creates
                // a copy owned by elementDoc and any later change to el would not reach the
                // output.
                if (el != null) {
                    ApplyStepIdAttribute(el, step, isVersioned);
                    parent.AppendChild(elementDoc.CreateWhitespace(GetWhiteSpaceContent(0, step.Indentation)));
                    parent.AppendChild(elementDoc.ImportNode(el, true));
                }
            }

        }
        /// <summary>
        /// Writes one TaskFunction element. Optional attributes appear only when they differ from
        /// the default that ReadFunction falls back to: Description when non-empty, Access only for
        /// Private, ReturnType unless Nothing. The ReturnType and parameter Type attribute names
        /// are not passed through cs, unlike the others.
        /// </summary>
        private void WriteFunction(XmlNode parent, Function function, bool isVersioned) {

            XmlDocument elementDoc = parent.OwnerDocument;
            XmlElement fnNode = elementDoc.CreateElement(cs("TaskFunction"));
            parent.AppendChild(fnNode);
            AppendAttr(fnNode, cs("Name"), function.Name);
            if (!String.IsNullOrEmpty(function.Description))
                AppendAttr(fnNode, cs("Description"), function.Description);
            if (function.Accessibility == AccessLevel.Private)
                AppendAttr(fnNode, cs("Access"), "private");
            if (function.ReturnType != AMVariableType.Nothing)
                AppendAttr(fnNode, "ReturnType", function.ReturnType.ToString().ToLower());

            if (function.Parameters.Count > 0) {
                XmlElement paramsNode = elementDoc.CreateElement(cs("Parameters"));
                fnNode.AppendChild(paramsNode);
                foreach (FunctionParameter fnParm in function.Parameters) {
                    XmlElement pNode = elementDoc.CreateElement(cs("Parameter"));
                    paramsNode.AppendChild(pNode);
                    AppendAttr(pNode, cs("Name"), fnParm.Name);
                    if (!String.IsNullOrEmpty(fnParm.Description))
                        AppendAttr(pNode, cs("Description"), fnParm.Description);
                    if (fnParm.Type != AMVariableType.Variable)
                        AppendAttr(pNode, "Type", fnParm.Type.ToString().ToLower());
                    if (!String.IsNullOrEmpty(fnParm.DefaultValue))
                        AppendAttr(pNode, cs("Default"), fnParm.DefaultValue);
                    // Required is written only for optional parameters, using the false yes/no
                    // form; ReadFunction treats a missing Required as true, so required parameters
                    // round-trip with no attribute.
                    if (fnParm.IsOptional)
                        AppendAttr(pNode, cs("Required"), cs(AmlUtilities.YesNoStringFromBoolean(false, false)));
                }
            }

            // The Steps element is created only when the function has steps. After WriteBlock, a
            // newline plus one tab is inserted after the last child so that the closing Steps tag
            // starts on its own line.
            if (function.Steps.Count > 0) {
                XmlElement stepsNode = elementDoc.CreateElement(cs("Steps"));
                fnNode.AppendChild(stepsNode);
                WriteBlock(stepsNode, function, isVersioned, 1);
                stepsNode.InsertAfter(elementDoc.CreateWhitespace(GetWhiteSpaceContent(1, 0)), stepsNode.LastChild);
            }
        }
        /// <summary>
        /// The TaskFunctions element is always written. For an encrypted task its only child is the
        /// encrypted text node, which ReadFunctions recognises by the first child being text;
        /// otherwise it holds one TaskFunction element per function.
        /// </summary>
        private void WriteFunctions(XmlNode parent, Task task) {
            XmlDocument elementDoc = parent.OwnerDocument;
            XmlElement fnsNode = elementDoc.CreateElement(cs("TaskFunctions"));
            parent.AppendChild(fnsNode);

            if (task.AMLIsEncrypted) {
                XmlText textNode = elementDoc.CreateTextNode(task.AMLEncryptedData);
                fnsNode.AppendChild(textNode);
            } else
                WriteFunctionsContentsXml(fnsNode, task);
        }
        /// <summary>
        /// Shared by WriteFunctions and EncryptAML, so the plain and the encrypted forms contain
        /// the same function markup.
        /// </summary>
        private void WriteFunctionsContentsXml(XmlNode parent, Task task) {
            foreach (Function fn in task.Functions) {
                WriteFunction(parent, fn, task.IsVersioned);
            }
        }
        /// <summary>
        /// The TaskAttachments section is omitted when there are no attachments. Content is stored
        /// as base64 text; a null Content is written as the base64 of an empty array, which is an
        /// empty string, so on read the element has no text child and Content is left unset.
        /// </summary>
        private void WriteAttachmentContents(XmlNode parent, Task task) {
            if (task.Attachments.Count < 1)
                return;
            XmlDocument elementDoc = parent.OwnerDocument;
            XmlElement attNode = elementDoc.CreateElement(cs("TaskAttachments"));
            parent.AppendChild(attNode);
            foreach (Attachment att in task.Attachments) {
                XmlElement node = elementDoc.CreateElement(cs("TaskAttachment"));
                attNode.AppendChild(node);
                AppendAttr(node, cs("ID"), att.Uid);
                AppendAttr(node, cs("Name"), att.Name);
                AppendAttr(node, cs("Uri"), att.SourceUri);
                AppendAttr(node, cs("AttachedOn"), AML3DateTimeString(att.DateAttached));
                if (!String.IsNullOrEmpty(att.Description))
                    AppendAttr(node, cs("Description"), att.Description);
                XmlText bChild;
                if (att.Content != null)
                    bChild = elementDoc.CreateTextNode(Convert.ToBase64String(att.Content));
                else
                    bChild = elementDoc.CreateTextNode(Convert.ToBase64String(new byte[] { }));
                node.AppendChild(bChild);
            }
        }

        /// <summary>
        /// Writes nothing for a null argument. Each section is built as a detached element, given
        /// attributes only for values that differ from the defaults ReadManagedTaskProperties
        /// presets, and appended only if it ends up with attributes or children, so a task with
        /// default settings produces little more than ManagedTask and TaskProperties.
        /// </summary>
        private void WriteManagedTaskProperties(XmlNode parent, ManagedTaskConstruct ManagedTaskProperties) {
            // Write the <ManagedTask> tag and all attributes
            if (ManagedTaskProperties != null) {
                XmlDocument elementDoc = parent.OwnerDocument;

                // Create the ManagedTask element to be inserted.
                XmlElement parentNode = elementDoc.CreateElement(cs("ManagedTask"));
                parent.AppendChild(parentNode);

                // Create the TaskProperties node
                XmlElement taskProperties = elementDoc.CreateElement(cs("TaskProperties"));
                AppendAttr(taskProperties, cs("Id"), ManagedTaskProperties.ID);
                AppendAttr(taskProperties, cs("Name"), ManagedTaskProperties.Name);
                AppendAttr(taskProperties, cs("Path"), ManagedTaskProperties.Path);
                // Enabled is written only when false, since the reader presets Enabled to true.
                if (!ManagedTaskProperties.Enabled)
                    AppendAttr(taskProperties, cs("Enabled"), AmlUtilities.YesNoStringFromBoolean(ManagedTaskProperties.Enabled, false));
                parentNode.AppendChild(taskProperties);

                // Create the RunProperties node
                XmlElement runPropertiesNode = elementDoc.CreateElement(cs("RunProperties"));
                // Default isolation writes nothing; Always and Never map to "always" and "never",
                // which the reader matches along with "default".
                if (ManagedTaskProperties.IsolationOverride != TaskIsolationOverrideType.Default)
                {
                    string attName = cs("TaskIsolation");
                    switch (ManagedTaskProperties.IsolationOverride)
                    {
                        case TaskIsolationOverrideType.Always: AppendAttr(runPropertiesNode, attName, "always"); break;
                        case TaskIsolationOverrideType.Never: AppendAttr(runPropertiesNode, attName, "never"); break;
                    }
                }
                    
                // A timeout of -1 is what the reader presets when the attribute is missing, so
                // only values of 0 or more are written.
                if (ManagedTaskProperties.TaskTimeout > -1)
                    AppendAttr(runPropertiesNode, cs("TaskTimeout"), ManagedTaskProperties.TaskTimeout);
                if (ManagedTaskProperties.RunAsElevated)
                    AppendAttr(runPropertiesNode, cs("RunElevated"), AmlUtilities.YesNoStringFromBoolean(ManagedTaskProperties.RunAsElevated, false));

                // Create the RunAs node
                XmlElement runAsNode = elementDoc.CreateElement(cs("RunAs"));
                // Each RunAs attribute is written only when it differs from the reader's preset:
                // LoggedOnUser when logged on, DoNotRun when logged off, LoggedOnUser when locked.
                if (ManagedTaskProperties.OnLogged != RunAsUser.LoggedOnUser) {
                    string attName = cs("WhenLoggedOn");
                    AppendAttr(runAsNode, attName, this.RunAsUserToString(ManagedTaskProperties.OnLogged));
                }
                if (ManagedTaskProperties.OnLogoff != RunAsUser.DoNotRun) {
                    string attName = cs("WhenLoggedOff");
                    AppendAttr(runAsNode, attName, this.RunAsUserToString(ManagedTaskProperties.OnLogoff));
                }
                if (ManagedTaskProperties.OnLocked != RunAsUser.LoggedOnUser) {
                    string attName = cs("WhenLocked");
                    AppendAttr(runAsNode, attName, this.RunAsUserToString(ManagedTaskProperties.OnLocked));
                }

                // Create the SpecifiedUser node
                XmlElement specifiedUserNode = elementDoc.CreateElement(cs("SpecifiedUser"));
                // The user element is filled only when a user name is set. The password is
                // encrypted with a fixed key string, and ReadManagedTaskProperties decrypts it
                // with the same string, so the two must change together.
                if (!String.IsNullOrEmpty(ManagedTaskProperties.LogonUsername)) {
                    AppendAttr(specifiedUserNode, cs("UserName"), ManagedTaskProperties.LogonUsername);
                    AppendAttr(specifiedUserNode, cs("Password"), StringManager.EncryptAutoMateString(ManagedTaskProperties.LogonPassword, "<logon-password-key>"));
                    if (!String.IsNullOrEmpty(ManagedTaskProperties.LogonDomain))
                        AppendAttr(specifiedUserNode, cs("Domain"), ManagedTaskProperties.LogonDomain);
                }
                // SpecifiedUser is attached before RunAs is tested for content, so a RunAs element
                // that holds only a user is still written.
                if (specifiedUserNode.HasAttributes)
                    runAsNode.AppendChild(specifiedUserNode);

                // Append RunAs node only if it has any child node or any attribute
                if (runAsNode.HasChildNodes || runAsNode.HasAttributes)
                    runPropertiesNode.AppendChild(runAsNode);

                // Create the Priority node
                XmlElement priorityNode = elementDoc.CreateElement(cs("Priority"));
                // A negative MaxTaskInstances suppresses the whole Priority element, so
                // WaitTimeOut, Action and Restriction are not written either. Inside this branch
                // Limit is always added, so the attribute check below always passes.
                if (ManagedTaskProperties.MaxTaskInstances >= 0) {
                    AppendAttr(priorityNode, cs("Limit"), ManagedTaskProperties.MaxTaskInstances);
                    if (ManagedTaskProperties.PriorityWaitTimeOut > 0)
                        AppendAttr(priorityNode, cs("WaitTimeOut"), ManagedTaskProperties.PriorityWaitTimeOut);
                    if (ManagedTaskProperties.PriorityAction != PriorityAction.Queue) {
                        // The action is written as its lowercased enum name, for example
                        // HoldAndStop becomes "holdandstop", which PriorityActionFromString maps
                        // back.
                        AppendAttr(priorityNode, cs("Action"), ManagedTaskProperties.PriorityAction.ToString().ToLower());
                    }
                    if (ManagedTaskProperties.ConcurrencyType != CountLimitationType.None)
                        AppendAttr(priorityNode, cs("Restriction"), CountLimitationTypeToString(ManagedTaskProperties.ConcurrencyType));

                    // Only append Priority node if it contains any attribute or child node
                    if (priorityNode.HasAttributes || priorityNode.HasChildNodes)
                        runPropertiesNode.AppendChild(priorityNode);
                }

                // Only append RunProperties node if it contains any attribute or child node
                if (runPropertiesNode.HasAttributes || runPropertiesNode.HasChildNodes)
                    parentNode.AppendChild(runPropertiesNode);

                // LatestRun node
                XmlElement latestRunNode = elementDoc.CreateElement(cs("LastestRun"));
                // DateTime.MinValue and Status_None are the reader's "no run" presets and are not
                // written. Other results go through RunTaskResultToString, which throws for any
                // value outside its four cases.
                if (ManagedTaskProperties.LastRunDate != DateTime.MinValue)
                    AppendAttr(latestRunNode, cs("Timestamp"), AML3DateTimeString(ManagedTaskProperties.LastRunDate));
                if (ManagedTaskProperties.LastRunResult != RunTaskResult_t.Status_None)
                    AppendAttr(latestRunNode, cs("Result"), RunTaskResultToString(ManagedTaskProperties.LastRunResult));
                if (latestRunNode.Attributes.Count > 0)
                    parentNode.AppendChild(latestRunNode);

                // Create the Security node
                var securityNode = elementDoc.CreateElement(cs("Security"));
                var protectionNode = elementDoc.CreateElement(cs("Protection"));
                if (ManagedTaskProperties.PasswordProtectedExecute)
                    AppendAttr(protectionNode, cs("ManualRun"), AmlUtilities.YesNoStringFromBoolean(ManagedTaskProperties.PasswordProtectedExecute, false));
                if (ManagedTaskProperties.PasswordProtectedRead)
                    AppendAttr(protectionNode, cs("View"), AmlUtilities.YesNoStringFromBoolean(ManagedTaskProperties.PasswordProtectedRead, false));
                if (ManagedTaskProperties.PasswordProtectedWrite)
                    AppendAttr(protectionNode, cs("Modify"), AmlUtilities.YesNoStringFromBoolean(ManagedTaskProperties.PasswordProtectedWrite, false));
                if (!String.IsNullOrEmpty(ManagedTaskProperties.ProtectionPassword))
                    AppendAttr(protectionNode, cs("Password"), StringManager.EncryptAutoMateString(ManagedTaskProperties.ProtectionPassword, "<protection-password-key>"));
                if (protectionNode.HasAttributes)
                    securityNode.AppendChild(protectionNode);

                // The task-encryption password is stored encrypted with a third key string;
                // ReadManagedTaskProperties decrypts it into AMLEncryptionPassword.
                var encryptionNode = elementDoc.CreateElement(cs("Encryption"));
                if (!String.IsNullOrEmpty(ManagedTaskProperties.AMLEncryptionPassword))
                    AppendAttr(encryptionNode, cs("Password"), StringManager.EncryptAutoMateString(ManagedTaskProperties.AMLEncryptionPassword, "<aml-encryption-password-key>"));
                if (encryptionNode.HasAttributes)
                    securityNode.AppendChild(encryptionNode);

                if (securityNode.HasChildNodes)
                    parentNode.AppendChild(securityNode);

                // Create the onError node
                var onError = elementDoc.CreateElement(cs("OnError"));
                var emailNode = elementDoc.CreateElement(cs("Email"));
                if (!String.IsNullOrEmpty(ManagedTaskProperties.ErrorNotifyEmailToAddress)) {
                    AppendAttr(emailNode, cs("To"), ManagedTaskProperties.ErrorNotifyEmailToAddress);
                    if (!String.IsNullOrEmpty(ManagedTaskProperties.ErrorNotifyEmailFromAddress))
                        AppendAttr(emailNode, cs("From"), ManagedTaskProperties.ErrorNotifyEmailFromAddress);
                    if (ManagedTaskProperties.ErrorNotifyEmailAttachTask)
                        AppendAttr(emailNode, cs("AttachTask"), AmlUtilities.YesNoStringFromBoolean(ManagedTaskProperties.ErrorNotifyEmailAttachTask, false));
                }
                if (emailNode.HasAttributes)
                    onError.AppendChild(emailNode);

                // Each OnError child is written independently and only when it has at least one
                // non-default attribute.
                var logFileNode = elementDoc.CreateElement(cs("LogFile"));
                if (!String.IsNullOrEmpty(ManagedTaskProperties.ErrorLogFilePath))
                    AppendAttr(logFileNode, cs("Path"), ManagedTaskProperties.ErrorLogFilePath);
                if (!String.IsNullOrEmpty(ManagedTaskProperties.ErrorLogFileDateTimeMask))
                    AppendAttr(logFileNode, cs("DateMask"), ManagedTaskProperties.ErrorLogFileDateTimeMask);
                if (ManagedTaskProperties.ErrorLogFileIncrement)
                    AppendAttr(logFileNode, cs("IncrementName"), AmlUtilities.YesNoStringFromBoolean(ManagedTaskProperties.ErrorLogFileIncrement, false));
                if (logFileNode.HasAttributes)
                    onError.AppendChild(logFileNode);

                var runTask = elementDoc.CreateElement(cs("RunTask"));
                if (!String.IsNullOrEmpty(ManagedTaskProperties.ErrorRunTaskName))
                    AppendAttr(runTask, cs("TaskName"), ManagedTaskProperties.ErrorRunTaskName);
                if (runTask.HasAttributes)
                    onError.AppendChild(runTask);

                var eventLog = elementDoc.CreateElement(cs("EventLog"));
                if (ManagedTaskProperties.ErrorWriteToWindowsEventLog)
                    AppendAttr(eventLog, cs("ToEventLog"), AmlUtilities.YesNoStringFromBoolean(ManagedTaskProperties.ErrorWriteToWindowsEventLog, false));

                if (eventLog.HasAttributes)
                    onError.AppendChild(eventLog);

                // Only append OnError node if it contains any attribute or child node
                if (onError.HasAttributes || onError.HasChildNodes)
                    parentNode.AppendChild(onError);

                // Create Logging node
                var loggingNode = elementDoc.CreateElement(cs("Logging"));
                if (ManagedTaskProperties.LogExtendedInformation)
                    AppendAttr(loggingNode, cs("ExtendedStepInfo"), AmlUtilities.YesNoStringFromBoolean(ManagedTaskProperties.LogExtendedInformation, false));


                var textNode = elementDoc.CreateElement(cs("Text"));
                if (!String.IsNullOrEmpty(ManagedTaskProperties.LogToAddtionalLogFilePath))
                    AppendAttr(textNode, cs("Path"), ManagedTaskProperties.LogToAddtionalLogFilePath);

                if (textNode.HasAttributes)
                    loggingNode.AppendChild(textNode);

                // Only append Logging node if it contains any attribute or child node
                if (loggingNode.HasAttributes || loggingNode.HasChildNodes)
                    parentNode.AppendChild(loggingNode);

                // Create the ErrorStack node
                if (ManagedTaskProperties.ErrorStack.Count > 0) {
                    XmlElement errorStackNode = elementDoc.CreateElement(cs("ErrorStack"));

                    foreach (ManagedTaskErrorRecordConstruct eRecord in ManagedTaskProperties.ErrorStack) {
                        XmlElement errNode = elementDoc.CreateElement(cs("ErrorRecord"));
                        AppendAttr(errNode, cs("ErrorCode"), eRecord.ErrorCode);
                        AppendAttr(errNode, cs("ErrorText"), eRecord.ErrorText);
                        AppendAttr(errNode, cs("FunctionName"), eRecord.FunctionName);
                        AppendAttr(errNode, cs("InstanceId"), eRecord.InstanceID);
                        AppendAttr(errNode, cs("Result"), RunTaskResultToString(eRecord.Result));
                        AppendAttr(errNode, cs("StepNumber"), eRecord.StepNumber);
                        AppendAttr(errNode, cs("TaskId"), eRecord.TaskID);
                        AppendAttr(errNode, cs("TaskName"), eRecord.TaskName);
                        errorStackNode.AppendChild(errNode);
                    }

                    parentNode.AppendChild(errorStackNode);
                }

                // Create Triggers node
                if (ManagedTaskProperties.Triggers.Count > 0) {
                    // Trigger entries are stored as raw markup strings and concatenated inside a
                    // Triggers wrapper, so each must be well-formed XML or LoadXml throws. The
                    // reader keeps the OuterXml of each child element, so the strings round-trip.
                    StringBuilder triggersText = new StringBuilder(cs("<Triggers>"));
                    foreach (String trigger in ManagedTaskProperties.Triggers) {
                        triggersText.Append(trigger);
                    }
                    triggersText.Append(cs("</Triggers>"));
                    XmlDocument triggersDoc = new XmlDocument();
                    triggersDoc.LoadXml(triggersText.ToString());
                    parentNode.AppendChild(elementDoc.ImportNode(triggersDoc.DocumentElement, true));
                }

                // Create the Details node
                if (!String.IsNullOrEmpty(ManagedTaskProperties.Notes)) {
                    XmlElement detailsNode = elementDoc.CreateElement(cs("Details"));
                    XmlText notesText = elementDoc.CreateTextNode(ManagedTaskProperties.Notes);
                    detailsNode.AppendChild(notesText);
                    parentNode.AppendChild(detailsNode);
                }
            }
        }

        /// <summary>
        /// Writes one TaskVariable per variable, and omits the section when there are none. Type is
        /// written only for non-plain variables and TextType only for plain ones that are not Auto.
        /// Access is the lowercased enum name for any non-Public level, while ReadVariables maps
        /// only "private" to Private. Sizes are written only when positive.
        /// </summary>
        private void WriteVariables(XmlNode parent, Task task) {
            if (task.Variables.Count < 1)
                return;
            XmlDocument elementDoc = parent.OwnerDocument;
            XmlElement varsNode = elementDoc.CreateElement(cs("TaskVariables"));
            parent.AppendChild(varsNode);
            foreach (Variable v in task.Variables) {
                XmlElement varNode = elementDoc.CreateElement(cs("TaskVariable"));
                varsNode.AppendChild(varNode);
                AppendAttr(varNode, cs("Name"), v.Name);
                if (!String.IsNullOrEmpty(v.Description))
                    AppendAttr(varNode, cs("Description"), v.Description);
                if (!String.IsNullOrEmpty(v.DefaultValue))
                    AppendAttr(varNode, cs("Default"), v.DefaultValue);

                //  only output text type for variables
                if (v.Type == AMVariableType.Variable) {
                    if (v.TextType != VariableTextType.Auto) {
                        AppendAttr(varNode, cs("TextType"), v.TextType.ToString().ToLower());
                    }
                } else {
                    AppendAttr(varNode, cs("Type"), v.Type.ToString().ToLower());
                }

                // Only output Access if it's a Private variable.
                if (v.Accessibility != AccessLevel.Public) {
                    AppendAttr(varNode, cs("Access"), v.Accessibility.ToString().ToLower());
                }
                if (v.XSize > 0) {
                    AppendAttr(varNode, cs("XSize"), v.XSize);
                }
                if (v.YSize > 0) {
                    AppendAttr(varNode, cs("YSize"), v.YSize);
                }
                if (v.ZSize > 0) {
                    AppendAttr(varNode, cs("ZSize"), v.ZSize);
                }
            }
        }

        /// <summary>
        /// Builds the whitespace that precedes a node: a newline, then tabNumber tabs, then
        /// spaceNumber spaces. (1, 0) gives a newline and one tab; (0, 4) gives a newline and four
        /// spaces, which ReadNodesSequentially reads back as an indentation of 4.
        /// </summary>
        private string GetWhiteSpaceContent(int tabNumber, int spaceNumber) {
            StringBuilder space = new StringBuilder();
            space.Append(Environment.NewLine);

            // Produce tab spaces first
            for (int i = 0; i < tabNumber; i++) {
                space.Append("\t");
            }

            // Then produce single spaces
            for (int i = 0; i < spaceNumber; i++) {
                space.Append(" ");
            }

            return space.ToString();
        }

        #endregion


        #region parser members
        private void ReadAttachments(XmlDocument xmlDoc, Task task) {
            // The "//" path matches TaskAttachment elements at any depth, not only under the root.
            XmlNodeList nodes = xmlDoc.SelectNodes(cs("//TaskAttachments/TaskAttachment"));
            foreach (XmlNode node in nodes) {
                XmlElement el = (XmlElement)node;
                // A missing AttachedOn attribute reads as an empty string, which
                // DateTimeOffset.Parse rejects; the exception reaches the read entry point and is
                // reported as an invalid task file.
                Attachment att = new Attachment(el.GetAttribute(cs("ID"))) {
                    Name = el.GetAttribute(cs("Name")),
                    SourceUri = new Uri(el.GetAttribute(cs("Uri")), UriKind.RelativeOrAbsolute),
                    Description = el.GetAttribute(cs("Description")),
                    DateAttached = DateTimeOffsetFromAML3String(el.GetAttribute(cs("AttachedOn")))
                };
                // Content is decoded only when the first child is a text node, so an empty element
                // leaves Content unset, matching what the writer produces for empty content.
                var xText = node.ChildNodes[0] as XmlText;
                if (xText != null && xText.Value != null)
                    att.Content = Convert.FromBase64String(xText.Value);
                task.Attachments.Add(att);
            }
        }

        /// <summary>
        /// A missing Version element leaves vnode null, so reading its Attributes throws inside the
        /// try and the error is rethrown as "Task Version information missing". Attribute names are
        /// compared with == after cs, so these names are case-sensitive. The MetaGuid path is not
        /// passed through cs.
        /// </summary>
        private void ReadTaskHeaders(XmlDocument xmlDoc, Task task) {
            XmlNode vnode = xmlDoc.SelectSingleNode(cs("//TaskInfo/Version"));
            try {
                foreach (XmlAttribute xAtt in vnode.Attributes) {
                    string attName = cs(xAtt.Name);
                    if (attName == cs("TaskVersion")) {
                        task.TaskVersionString = xAtt.Value;
                    } else if (attName == cs("MinVersion")) {
                        task.MinVersionString = xAtt.Value;
                    }
                }
            } catch (Exception e) {
                throw new Exception("Task Version information missing from file", e);
            }

            // Read MetaGuid
            try {
                var metaGuidNode = xmlDoc.SelectSingleNode("//TaskInfo/MetaGuid");
                if (metaGuidNode != null) {
                    foreach (XmlAttribute xAtt in metaGuidNode.Attributes) {
                        string attName = cs(xAtt.Name);
                        if (attName == cs("Value")) {
                            task.MetaGuid = xAtt.Value;
                        }
                    }
                }
            } catch (Exception e) {
                throw new Exception("Invalid MetaGuid information", e);
            }
        }

        // Utility function to get only one XmlNode from an XmlNode result set
        private XmlNode GetOnlyOneNode(XmlNode xmlNode, string XPathString, bool Required = false) {
            // A null start node returns null, which lets callers chain lookups under an optional
            // parent, such as SpecifiedUser under an absent RunAs. One match returns it; none
            // returns null unless Required, when it throws; two or more always throw.
            if (xmlNode == null)
                return null;

            XmlNodeList nodes = xmlNode.SelectNodes(XPathString);
            if (nodes.Count == 1)
                return nodes[0];
            if (nodes.Count == 0 & Required)
                throw new Exception("Missing required element at path " + XPathString);
            if (nodes.Count > 1)
                throw new Exception("There can be only one element at path " + XPathString);
            return null;
        }

        /// <summary>
        /// Used for every enum-like attribute value; with the invariant ignore-case comparison
        /// "Queue" and "queue" both match.
        /// </summary>
        private bool IsAttributeStringValueEqual(string attrValue, string text) {
            return (string.Compare(attrValue, text, AttributeValueComparionType) == 0);
        }

        /// <summary>
        /// Throws on any value outside its four names. In ReadManagedTaskProperties the LastestRun
        /// result is read inside a catch that keeps the preset, but ErrorRecord results are not, so
        /// an unknown result there fails the whole read.
        /// </summary>
        private RunTaskResult_t RunTaskResultFromString(string text) {
            if (IsAttributeStringValueEqual(text, "success")) return RunTaskResult_t.Success;
            else if (IsAttributeStringValueEqual(text, "aborted")) return RunTaskResult_t.Status_Aborted;
            else if (IsAttributeStringValueEqual(text, "error")) return RunTaskResult_t.Status_Error;
            else if (IsAttributeStringValueEqual(text, "stopped")) return RunTaskResult_t.Status_Stopped;
            else throw new Exception("Unknown RunTaskResult_t type string");
        }

        /// <summary>
        /// Uses string.Empty as the "no match" marker, so any value without a case, Status_None
        /// included, throws instead of writing an empty attribute.
        /// </summary>
        private string RunTaskResultToString(RunTaskResult_t taskResult) {
            var stringResult = string.Empty;
            switch (taskResult) {
                case RunTaskResult_t.Success: stringResult = "success"; break;
                case RunTaskResult_t.Status_Aborted: stringResult = "aborted"; break;
                case RunTaskResult_t.Status_Error: stringResult = "error"; break;
                case RunTaskResult_t.Status_Stopped: stringResult = "stopped"; break;
            }
            if (stringResult == string.Empty)
                throw new Exception("Unknown RunTaskResult_t type");
            return stringResult;
        }

        /// <summary>
        /// Its callers in ReadManagedTaskProperties catch the exception and keep the preset RunAs
        /// value.
        /// </summary>
        private RunAsUser RunAsUserFromString(string text) {
            if (IsAttributeStringValueEqual(text, "donotrun")) return RunAsUser.DoNotRun;
            else if (IsAttributeStringValueEqual(text, "backgrounduser")) return RunAsUser.BackgroundUser;
            else if (IsAttributeStringValueEqual(text, "specificuser")) return RunAsUser.SpecificUser;
            else if (IsAttributeStringValueEqual(text, "loggedonuser")) return RunAsUser.LoggedOnUser;
            else throw new Exception("Unknown RunAsUser type string");
        }

        /// <summary>
        /// Produces the same lowercase names RunAsUserFromString accepts; values without a case
        /// throw.
        /// </summary>
        private string RunAsUserToString(RunAsUser runAs) {
            var stringResult = string.Empty;
            switch (runAs) {
                case RunAsUser.BackgroundUser: stringResult = "backgrounduser"; break;
                case RunAsUser.DoNotRun: stringResult = "donotrun"; break;
                case RunAsUser.LoggedOnUser: stringResult = "loggedonuser"; break;
                case RunAsUser.SpecificUser: stringResult = "specificuser"; break;
            }
            if (stringResult == string.Empty)
                throw new Exception("Unknown RunAsUser type");
            return stringResult;
        }

        /// <summary>
        /// The accepted names are the lowercased enum names, which is what the writer produces with
        /// ToString().ToLower().
        /// </summary>
        private PriorityAction PriorityActionFromString(string text) {
            if (IsAttributeStringValueEqual(text, "abort")) return PriorityAction.Abort;
            else if (IsAttributeStringValueEqual(text, "hold")) return PriorityAction.Hold;
            else if (IsAttributeStringValueEqual(text, "holdandstop")) return PriorityAction.HoldAndStop;
            else if (IsAttributeStringValueEqual(text, "queue")) return PriorityAction.Queue;
            else if (IsAttributeStringValueEqual(text, "stopallinstances")) return PriorityAction.StopAllInstances;
            else if (IsAttributeStringValueEqual(text, "stopalltasks")) return PriorityAction.StopAllTasks;
            else throw new Exception("Unknown PriorityAction type string");
        }

        /// <summary>
        /// Maps each action to the same lowercase names PriorityActionFromString accepts; values
        /// without a case throw.
        /// </summary>
        private string PriorityActionToString(PriorityAction priorityAction) {
            var stringResult = string.Empty;
            switch (priorityAction) {
                case PriorityAction.Abort: stringResult = "abort"; break;
                case PriorityAction.Hold: stringResult = "hold"; break;
                case PriorityAction.HoldAndStop: stringResult = "holdandstop"; break;
                case PriorityAction.Queue: stringResult = "queue"; break;
                case PriorityAction.StopAllInstances: stringResult = "stopallinstances"; break;
                case PriorityAction.StopAllTasks: stringResult = "stopalltasks"; break;
            }
            if (stringResult == string.Empty)
                throw new Exception("Unknown PriorityAction type");
            return stringResult;
        }

        /// <summary>
        /// Failures here are caught by the Priority parser, which keeps the Restriction it had.
        /// </summary>
        private CountLimitationType CountLimitationTypeFromString(string text) {
            if (IsAttributeStringValueEqual(text, "none")) return CountLimitationType.None;
            else if (IsAttributeStringValueEqual(text, "any")) return CountLimitationType.Any;
            else if (IsAttributeStringValueEqual(text, "alone")) return CountLimitationType.Alone;
            else if (IsAttributeStringValueEqual(text, "sametask")) return CountLimitationType.SameTask;
            else throw new Exception("Unknown CountLimitationType text");
        }

        /// <summary>
        /// Used by the writer for the Restriction attribute; values without a case throw.
        /// </summary>
        private string CountLimitationTypeToString(CountLimitationType concurrencyValue) {
            var stringResult = string.Empty;
            switch (concurrencyValue) {
                case CountLimitationType.None: stringResult = "none"; break;
                case CountLimitationType.Any: stringResult = "any"; break;
                case CountLimitationType.Alone: stringResult = "alone"; break;
                case CountLimitationType.SameTask: stringResult = "sametask"; break;
            }
            if (stringResult == string.Empty)
                throw new Exception("Unknown CountLimitationType type");
            return stringResult;
        }

        /// <summary>
        /// Only a ManagedTask directly under the root is considered, and a duplicate makes
        /// GetOnlyOneNode throw. Each section's fields are preset to the defaults the writer omits
        /// before that section is parsed, and the finished object replaces the task's managed
        /// properties only at the end, so a throw part-way leaves the task's existing properties in
        /// place.
        /// </summary>
        private void ReadManagedTaskProperties(XmlDocument xmlDoc, Task task) {
            // Find the ManagedTask element. There can be one at most.
            XmlNode managedTaskNode = GetOnlyOneNode(xmlDoc.DocumentElement, cs("/AutoMateTask/ManagedTask"), false);

            if (managedTaskNode != null) {
                ManagedTaskConstruct managedTaskProperties = new ManagedTaskConstruct();
                managedTaskProperties.ID = "";
                managedTaskProperties.Name = "";
                managedTaskProperties.Path = "";
                managedTaskProperties.Enabled = true;

                // Look up TaskProperties node. Mandatory if ManagedTask node exists
                XmlNode taskPropertiesNode = GetOnlyOneNode(managedTaskNode, cs("TaskProperties"), true);
                foreach (XmlAttribute taskPropertiesAtt in taskPropertiesNode.Attributes) {
                    string attName = cs(taskPropertiesAtt.Name);
                    if (attName == cs("Id")) {
                        managedTaskProperties.ID = taskPropertiesAtt.Value;
                    } else if (attName == cs("Name")) {
                        managedTaskProperties.Name = taskPropertiesAtt.Value;
                    } else if (attName == cs("Path")) {
                        managedTaskProperties.Path = taskPropertiesAtt.Value;
                    } else if (attName == cs("Enabled")) {
                        // Each boolean read here and below passes the preset value as the second
                        // argument.
                        managedTaskProperties.Enabled = AmlUtilities.BooleanFromStringValue(taskPropertiesAtt.Value, managedTaskProperties.Enabled);
                    }
                }

                // Look up RunProperties node. Optional if ManagedTask node exists.
                managedTaskProperties.IsolationOverride = TaskIsolationOverrideType.Default;
                managedTaskProperties.TaskTimeout = -1;
                managedTaskProperties.RunAsElevated = false;
                XmlNode runPropertiesNode = GetOnlyOneNode(managedTaskNode, cs("RunProperties"), false);
                // The RunAs and SpecifiedUser presets are assigned only inside this branch, so
                // when RunProperties is absent those fields, and the Priority fields, keep
                // whatever the construct had on creation.
                if (runPropertiesNode != null) {
                    // Parse attributes in RunProperties node
                    foreach (XmlAttribute runPropertiesAtt in runPropertiesNode.Attributes) {
                        string attName = cs(runPropertiesAtt.Name);
                        if (attName == cs("TaskIsolation")) {
                            if (IsAttributeStringValueEqual(runPropertiesAtt.Value, "default")) managedTaskProperties.IsolationOverride = TaskIsolationOverrideType.Default;
                            else if (IsAttributeStringValueEqual(runPropertiesAtt.Value, "always")) managedTaskProperties.IsolationOverride = TaskIsolationOverrideType.Always;
                            else if (IsAttributeStringValueEqual(runPropertiesAtt.Value, "never")) managedTaskProperties.IsolationOverride = TaskIsolationOverrideType.Never;
                        } else if (attName == cs("TaskTimeout")) {
                            // Convert.ToInt32 is not guarded, so a non-numeric timeout throws out
                            // of this method.
                            managedTaskProperties.TaskTimeout = Convert.ToInt32(runPropertiesAtt.Value);
                        } else if (attName == cs("RunElevated")) {
                            managedTaskProperties.RunAsElevated = AmlUtilities.BooleanFromStringValue(runPropertiesAtt.Value, managedTaskProperties.RunAsElevated);
                        }
                    }

                    managedTaskProperties.OnLogged = RunAsUser.LoggedOnUser;
                    managedTaskProperties.OnLogoff = RunAsUser.DoNotRun;
                    managedTaskProperties.OnLocked = RunAsUser.LoggedOnUser;

                    // RunAs node is optional
                    XmlNode runAsNode = GetOnlyOneNode(runPropertiesNode, cs("RunAs"), false);
                    if (runAsNode != null) {
                        // Parse attributes in RunAs node
                        foreach (XmlAttribute runAsAtt in runAsNode.Attributes) {
                            string attName = cs(runAsAtt.Name);
                            try {
                                // Any unrecognised value is caught below, so a bad WhenLoggedOn
                                // keeps LoggedOnUser rather than failing the read.
                                if (attName == cs("WhenLoggedOn"))
                                    managedTaskProperties.OnLogged = RunAsUserFromString(runAsAtt.Value);
                                else if (attName == cs("WhenLoggedOff"))
                                    managedTaskProperties.OnLogoff = RunAsUserFromString(runAsAtt.Value);
                                else if (attName == cs("WhenLocked"))
                                    managedTaskProperties.OnLocked = RunAsUserFromString(runAsAtt.Value);
                            } catch {
                                // If there are invalid data, we'll just retain default settings.
                            }
                        }
                    }

                    // Initialize SpecifiedUser values.
                    managedTaskProperties.LogonUsername = "";
                    managedTaskProperties.LogonPassword = "";
                    managedTaskProperties.LogonDomain = "";

                    // SpecifiedUser node is optional
                    XmlNode specifiedUserNode = GetOnlyOneNode(runAsNode, cs("SpecifiedUser"), false);
                    if (specifiedUserNode != null) {
                        // Parse attributes in specifiedUser node
                        foreach (XmlAttribute specifiedUserAtt in specifiedUserNode.Attributes) {
                            string attName = cs(specifiedUserAtt.Name);
                            if (attName == cs("UserName"))
                                managedTaskProperties.LogonUsername = specifiedUserAtt.Value;
                            else if (attName == cs("Password"))
                                managedTaskProperties.LogonPassword = StringManager.DecryptAutoMateString(specifiedUserAtt.Value, "<logon-password-key>");
                            else if (attName == cs("Domain"))
                                managedTaskProperties.LogonDomain = specifiedUserAtt.Value;
                        }
                    }

                    // Parse Priority node that is optional
                    XmlNode priorityNode = GetOnlyOneNode(runPropertiesNode, cs("Priority"), false);
                    if (priorityNode != null) {
                        // Parse attributes in Priority node
                        foreach (XmlAttribute priorityAtt in priorityNode.Attributes) {
                            string attName = cs(priorityAtt.Name);
                            // Limit and WaitTimeOut are parsed without a guard and throw on bad
                            // numbers, while Action and Restriction fall back to their earlier
                            // values on failure.
                            if (attName == cs("Limit"))
                                managedTaskProperties.MaxTaskInstances = Convert.ToInt32(priorityAtt.Value);
                            else if (attName == cs("WaitTimeOut"))
                                managedTaskProperties.PriorityWaitTimeOut = Convert.ToInt32(priorityAtt.Value);
                            else if (attName == cs("Action")) {
                                try {
                                    managedTaskProperties.PriorityAction = PriorityActionFromString(priorityAtt.Value);
                                } catch { }// Retain default settings on failures.
                            } else if (attName == cs("Restriction")) {
                                try {
                                    managedTaskProperties.ConcurrencyType = CountLimitationTypeFromString(priorityAtt.Value);
                                } catch { } // Retain defaults on failures.
                            }
                        }
                    }
                } // End if (runPropertiesNode != null)

                // Parse LastestRun node.
                managedTaskProperties.LastRunDate = DateTime.MinValue;
                managedTaskProperties.LastRunResult = RunTaskResult_t.Status_None;
                XmlNode latestRunNode = GetOnlyOneNode(managedTaskNode, cs("LastestRun"), false);
                if (latestRunNode != null) {
                    // Parse attributes in LastestRun node
                    foreach (XmlAttribute latestRunAtt in latestRunNode.Attributes) {
                        string attName = cs(latestRunAtt.Name);
                        if (attName == cs("Timestamp"))
                            managedTaskProperties.LastRunDate = DateTimeFromAML3String(latestRunAtt.Value);
                        else if (attName == cs("Result")) {
                            try {
                                managedTaskProperties.LastRunResult = RunTaskResultFromString(latestRunAtt.Value);
                            } catch { } // Retain defaults on failure.
                        }
                    }
                }

                // Parse Security node.
                managedTaskProperties.PasswordProtectedExecute = false;
                managedTaskProperties.PasswordProtectedRead = false;
                managedTaskProperties.PasswordProtectedWrite = false;
                managedTaskProperties.ProtectionPassword = "";
                // AMLEncryptionPassword is not preset like the other security fields, so it
                // changes only when an Encryption element with a Password attribute is present.
                var securityNode = GetOnlyOneNode(managedTaskNode, cs("Security"), false);
                if (securityNode != null) {
                    var protectionNode = GetOnlyOneNode(securityNode, cs("Protection"), false);
                    if (protectionNode != null) {
                        foreach (XmlAttribute protectionAtt in protectionNode.Attributes) {
                            string attName = cs(protectionAtt.Name);
                            if (attName == cs("ManualRun"))
                                managedTaskProperties.PasswordProtectedExecute = AmlUtilities.BooleanFromStringValue(protectionAtt.Value, managedTaskProperties.PasswordProtectedExecute);
                            else if (attName == cs("View"))
                                managedTaskProperties.PasswordProtectedRead = AmlUtilities.BooleanFromStringValue(protectionAtt.Value, managedTaskProperties.PasswordProtectedRead);
                            else if (attName == cs("Modify"))
                                managedTaskProperties.PasswordProtectedWrite = AmlUtilities.BooleanFromStringValue(protectionAtt.Value, managedTaskProperties.PasswordProtectedWrite);
                            else if (attName == cs("Password"))
                                managedTaskProperties.ProtectionPassword = StringManager.DecryptAutoMateString(protectionAtt.Value, "<protection-password-key>");
                        }
                    }
                    var encNode = GetOnlyOneNode(securityNode, cs("Encryption"), false);
                    if (encNode != null) {
                        foreach (XmlAttribute encryptAtt in encNode.Attributes) {
                            string attName = cs(encryptAtt.Name);
                            if (attName == cs("Password"))
                                managedTaskProperties.AMLEncryptionPassword = StringManager.DecryptAutoMateString(encryptAtt.Value, "<aml-encryption-password-key>");
                        }
                    }
                }

                // Parse OnError node
                managedTaskProperties.ErrorNotifyEmailToAddress = "";
                managedTaskProperties.ErrorNotifyEmailFromAddress = "";
                managedTaskProperties.ErrorNotifyEmailAttachTask = false;
                managedTaskProperties.ErrorLogFilePath = "";
                managedTaskProperties.ErrorLogFileDateTimeMask = "";
                managedTaskProperties.ErrorLogFileIncrement = false;
                managedTaskProperties.ErrorRunTaskName = "";
                managedTaskProperties.ErrorWriteToWindowsEventLog = false;
                // All eight OnError fields are reset first, so any child element that is missing
                // leaves its fields empty or false.
                var onErrNode = GetOnlyOneNode(managedTaskNode, cs("OnError"), false);
                if (onErrNode != null) {
                    var emailNode = GetOnlyOneNode(onErrNode, cs("Email"), false);
                    if (emailNode != null) {
                        foreach (XmlAttribute emailAtt in emailNode.Attributes) {
                            string attName = cs(emailAtt.Name);
                            if (attName == cs("To"))
                                managedTaskProperties.ErrorNotifyEmailToAddress = emailAtt.Value;
                            else if (attName == cs("From"))
                                managedTaskProperties.ErrorNotifyEmailFromAddress = emailAtt.Value;
                            else if (attName == cs("AttachTask"))
                                managedTaskProperties.ErrorNotifyEmailAttachTask = AmlUtilities.BooleanFromStringValue(emailAtt.Value, managedTaskProperties.ErrorNotifyEmailAttachTask);
                        }
                    }
                    var logFileNode = GetOnlyOneNode(onErrNode, cs("LogFile"), false);
                    if (logFileNode != null) {
                        foreach (XmlAttribute logFileAtt in logFileNode.Attributes) {
                            string attName = cs(logFileAtt.Name);
                            if (attName == cs("Path"))
                                managedTaskProperties.ErrorLogFilePath = logFileAtt.Value;
                            else if (attName == cs("DateMask"))
                                managedTaskProperties.ErrorLogFileDateTimeMask = logFileAtt.Value;
                            else if (attName == cs("IncrementName"))
                                managedTaskProperties.ErrorLogFileIncrement = AmlUtilities.BooleanFromStringValue(logFileAtt.Value, managedTaskProperties.ErrorLogFileIncrement);
                        }
                    }

                    var errRunTaskNode = GetOnlyOneNode(onErrNode, cs("RunTask"), false);
                    if (errRunTaskNode != null) {
                        foreach (XmlAttribute errRunTaskAtt in errRunTaskNode.Attributes) {
                            string attName = cs(errRunTaskAtt.Name);
                            if (attName == cs("TaskName"))
                                managedTaskProperties.ErrorRunTaskName = errRunTaskAtt.Value;
                        }
                    }

                    var eventLogNode = GetOnlyOneNode(onErrNode, cs("EventLog"), false);
                    if (eventLogNode != null) {
                        foreach (XmlAttribute eventLogAtt in eventLogNode.Attributes) {
                            string attName = cs(eventLogAtt.Name);
                            if (attName == cs("ToEventLog"))
                                managedTaskProperties.ErrorWriteToWindowsEventLog = AmlUtilities.BooleanFromStringValue(eventLogAtt.Value, managedTaskProperties.ErrorWriteToWindowsEventLog);
                        }
                    }
                }

                // Parse Logging node
                managedTaskProperties.LogExtendedInformation = false;
                managedTaskProperties.LogToAddtionalLogFilePath = "";
                var loggingNode = GetOnlyOneNode(managedTaskNode, cs("Logging"), false);
                if (loggingNode != null) {
                    foreach (XmlAttribute logAtt in loggingNode.Attributes) {
                        string attName = cs(logAtt.Name);
                        if (attName == cs("ExtendedStepInfo"))
                            managedTaskProperties.LogExtendedInformation = AmlUtilities.BooleanFromStringValue(logAtt.Value, managedTaskProperties.LogExtendedInformation);
                    }
                    var logTextNode = GetOnlyOneNode(loggingNode, cs("Text"), false);
                    if (logTextNode != null) {
                        foreach (XmlAttribute logTextAtt in logTextNode.Attributes) {
                            string attName = cs(logTextAtt.Name);
                            if (attName == cs("Path"))
                                managedTaskProperties.LogToAddtionalLogFilePath = logTextAtt.Value;
                        }
                    }
                }

                // Parse ErrorStack node.
                managedTaskProperties.ErrorStack.Clear();
                // The list is cleared first so rereading does not duplicate records. Numeric
                // fields use Convert.ToInt32 and Result uses RunTaskResultFromString, all
                // unguarded, so one bad record fails the whole read.
                XmlNodeList recordList = managedTaskNode.SelectNodes(cs("ErrorStack/ErrorRecord"));
                foreach (XmlNode recordNode in recordList) {
                    ManagedTaskErrorRecordConstruct newRecord = new ManagedTaskErrorRecordConstruct();
                    foreach (XmlAttribute recordAtt in recordNode.Attributes) {
                        string attName = cs(recordAtt.Name);
                        if (attName == cs("ErrorCode"))
                            newRecord.ErrorCode = Convert.ToInt32(recordAtt.Value);
                        else if (attName == cs("StepNumber"))
                            newRecord.StepNumber = Convert.ToInt32(recordAtt.Value);
                        else if (attName == cs("ErrorText"))
                            newRecord.ErrorText = recordAtt.Value;
                        else if (attName == cs("FunctionName"))
                            newRecord.FunctionName = recordAtt.Value;
                        else if (attName == cs("InstanceId"))
                            newRecord.InstanceID = recordAtt.Value;
                        else if (attName == cs("TaskId"))
                            newRecord.TaskID = recordAtt.Value;
                        else if (attName == cs("TaskName"))
                            newRecord.TaskName = recordAtt.Value;
                        else if (attName == cs("Result"))
                            newRecord.Result = this.RunTaskResultFromString(recordAtt.Value);
                    }
                    managedTaskProperties.ErrorStack.Add(newRecord);
                }

                // Parse Triggers node
                managedTaskProperties.Triggers.Clear();
                // Every element child of Triggers is stored as its OuterXml string, in document
                // order.
                XmlNodeList triggerNodeList = managedTaskNode.SelectNodes(cs("Triggers/child::*"));
                foreach (XmlNode triggerNode in triggerNodeList) {
                    managedTaskProperties.Triggers.Add(triggerNode.OuterXml);
                }

                // Parse Details node (Notes)
                managedTaskProperties.Notes = "";
                XmlNode detailsNode = GetOnlyOneNode(managedTaskNode, cs("Details"), false);
                if (detailsNode != null)
                    managedTaskProperties.Notes = detailsNode.InnerText;

                // Set the resultant managed task properites into the task class instance
                task.ReplaceManagedTaskProperties(managedTaskProperties);
            } // End if (managedTaskNode != null)
        }

        /// <summary>
        /// Reads TaskVariable elements found anywhere in the document. Type and Access values go
        /// through a case-sensitive switch, which matches the lowercase names the writer emits;
        /// unknown Type falls back to Variable and anything other than "private" to Public. Sizes
        /// and TextType are set only when they parse, and TextType is parsed ignoring case.
        /// </summary>
        private void ReadVariables(XmlDocument xmlDoc, Task task) {
            XmlNodeList nodes = xmlDoc.SelectNodes(cs("//TaskVariables/TaskVariable"));
            foreach (XmlNode node in nodes) {
                Variable v = new Variable();
                foreach (XmlAttribute att in node.Attributes) {
                    var result = 0;
                    string attName = cs(att.Name);
                    if (attName == cs("Name")) {
                        v.Name = att.Value;
                    } else if (attName == cs("Description")) {
                        v.Description = att.Value;
                    } else if (attName == cs("Type")) {
                        // Variable by default. Override if Array or Dataset.
                        switch (att.Value) {
                            case "array": v.Type = AMVariableType.Array; break;
                            case "dataset": v.Type = AMVariableType.Dataset; break;
                            default: v.Type = AMVariableType.Variable; break;
                        }
                    } else if (attName == cs("Access")) {
                        // Public by default. Override if Private.
                        switch (att.Value) {
                            case "private": v.Accessibility = AccessLevel.Private; break;
                            default: v.Accessibility = AccessLevel.Public; break;
                        }
                    } else if (attName == cs("Default")) {
                        v.DefaultValue = att.Value;
                    } else if (attName == cs("XSize")) {
                        if (int.TryParse(att.Value, out result)) {
                            v.XSize = result;
                        }
                    } else if (attName == cs("YSize")) {
                        if (int.TryParse(att.Value, out result)) {
                            v.YSize = result;
                        }
                    } else if (attName == cs("ZSize")) {
                        if (int.TryParse(att.Value, out result)) {
                            v.ZSize = result;
                        }
                    } else if (attName == cs("TextType")) {
                        var textResult = VariableTextType.Auto;
                        if (Enum.TryParse<VariableTextType>(att.Value, true, out textResult)) {
                            v.TextType = textResult;
                        }
                    }
                }
                task.Variables.Add(v);
            }
        }

        /// <summary>
        /// GetAttribute returns an empty string for a missing attribute, so a bare TaskFunction
        /// reads as public, with return type Nothing and an empty description. The function is
        /// added to the task before its steps are read, and only the first Steps child is read. The
        /// Parameters and Steps paths are not passed through cs.
        /// </summary>
        private void ReadFunction(XmlElement fnNode, Task task, IPluginCoordinator pc) {
            // Create the (optional) values
            string name = fnNode.GetAttribute(cs("Name"));
            Function newFn = new Function() { Name = name, Indentation = TabSpacing };

            // Check access
            string access = fnNode.GetAttribute(cs("Access"));
            if (string.Equals(access, "private", StringComparison.InvariantCultureIgnoreCase))
                newFn.Accessibility = AccessLevel.Private;
            else
                newFn.Accessibility = AccessLevel.Public;

            // Check return type
            string returnType = fnNode.GetAttribute(cs("ReturnType"));
            if (string.Equals(returnType, "variable", StringComparison.InvariantCultureIgnoreCase))
                newFn.ReturnType = AMVariableType.Variable;
            else if (string.Equals(returnType, "array", StringComparison.InvariantCultureIgnoreCase))
                newFn.ReturnType = AMVariableType.Array;
            else if (string.Equals(returnType, "dataset", StringComparison.InvariantCultureIgnoreCase))
                newFn.ReturnType = AMVariableType.Dataset;
            else
                newFn.ReturnType = AMVariableType.Nothing;

            // Check description
            newFn.Description = fnNode.GetAttribute(cs("Description"));

            // Check for function params
            XmlNodeList fnParamNodeList = fnNode.SelectNodes("Parameters/Parameter");

            foreach (XmlElement fnParamNode in fnParamNodeList) {
                FunctionParameter newParam = new FunctionParameter();
                newParam.Name = fnParamNode.GetAttribute(cs("Name"));
                newParam.Description = fnParamNode.GetAttribute(cs("Description"));
                string pType = fnParamNode.GetAttribute(cs("Type"));
                if (string.Equals(pType, "array", StringComparison.InvariantCultureIgnoreCase))
                    newParam.Type = AMVariableType.Array;
                else if (string.Equals(pType, "dataset", StringComparison.InvariantCultureIgnoreCase))
                    newParam.Type = AMVariableType.Dataset;
                else
                    newParam.Type = AMVariableType.Variable;
                string pDefault = fnParamNode.GetAttribute(cs("Default"));
                if (!String.IsNullOrEmpty(pDefault))
                    newParam.DefaultValue = pDefault;
                // A missing Required attribute falls back to true, giving IsOptional false; the
                // writer emits Required only for optional parameters.
                newParam.IsOptional = !AmlUtilities.BooleanFromStringValue(fnParamNode.GetAttribute(cs("Required")), true);
                newFn.Parameters.Add(newParam);
            }

            // Now create the actions contained within it
            task.Functions.Add(newFn);
            var fnActionsNodeList = fnNode.SelectNodes("Steps");
            if (fnActionsNodeList.Count > 0) {
                ReadNodesSequentially(fnActionsNodeList[0], newFn, pc, task.TaskVersion);
            }
        }

        /// <summary>
        /// Matches TaskFunction elements at any depth; used both for a plain file and for the
        /// decrypted text in DecryptAML, and it adds to task.Functions without clearing it.
        /// </summary>
        private void ParseFunctions(XmlDocument xmlDoc, Task task, IPluginCoordinator pc) {
            XmlNodeList fnNodeList = xmlDoc.SelectNodes(cs("//TaskFunction"));
            foreach (XmlElement fnNode in fnNodeList) {
                ReadFunction(fnNode, task, pc);
            }
        }

        /// <summary>
        /// Functions are cleared, then read only when exactly one TaskFunctions element exists. If
        /// its first child is a text node the content is treated as encrypted and stored for
        /// DecryptAML, leaving Functions empty; with whitespace preserved, an element starting with
        /// indentation has a whitespace node first and is parsed as plain functions.
        /// </summary>
        private void ReadFunctions(XmlDocument xmlDoc, Task task, IPluginCoordinator pc) {
            task.Functions.Clear();
            XmlNodeList fnsNode = xmlDoc.SelectNodes(cs("//TaskFunctions"));

            if (fnsNode != null && fnsNode.Count == 1) {
                XmlElement onlyFn = (XmlElement)fnsNode[0];
                if (onlyFn.HasChildNodes && onlyFn.FirstChild.NodeType == XmlNodeType.Text) {
                    var xText = onlyFn.ChildNodes[0] as XmlText;
                    task.AMLEncryptedData = xText.Value;
                } else {
                    ParseFunctions(xmlDoc, task, pc);
                }
            }
        }

        /// <summary>
        /// Rebuilds a nested step tree from the flat sibling nodes written by WriteBlock.
        /// currentBlock receives each new step; opening a block pushes the current one onto the
        /// stack and makes the new block current, and a matching end step pops back. Whitespace
        /// nodes only set the indentation for the steps that follow, comments become Comment steps,
        /// and elements are first normalised, then classified through the plugin actions or a
        /// fallback by element name. Other node types create no step and do not advance stepCount.
        /// </summary>
        private void ReadNodesSequentially(XmlNode parentNode, IStepBlock functionBlock, IPluginCoordinator pc, Version taskVersion) {
            Stack<IStepBlock> blocks = new Stack<IStepBlock>();
            int Indentation = 0;
            var stepCount = 0;
            // Tasks whose version is below this value have each recognised step's markup passed
            // through the action's UpgradeAML3. Read(string, pc) passes 11.0, so pasted steps with
            // a matching action always take that path.
            var newIdForUnassinedStepNumbers = new Version(22, 1, 0, 64);

            IStepBlock currentBlock = functionBlock;
            foreach (XmlNode node in parentNode.ChildNodes) {
                bool isEndAction = false;
                IStepBlock blockStepNode = null;
                IStep aStep = null;
                string versionId = string.Empty;

                if (node.NodeType == XmlNodeType.Whitespace) {
                    // Indentation is measured from the last newline: tabs count as five spaces and
                    // CR/LF are dropped. "\r\n\t  " gives five plus two, so 7; the writer's
                    // newline and four spaces gives 4. Without a newline the whole string is
                    // counted. The value applies to every later step until the next whitespace
                    // node.
                    Indentation = node.Value.LastIndexOf(Environment.NewLine);
                    if (Indentation < 0) {
                        Indentation = 0;
                    }
                    string spaces = node.Value.Substring(Indentation);
                    spaces = spaces.Replace("\t", "     ").Replace("\n", String.Empty).Replace("\r", String.Empty);
                    Indentation = spaces.Length;
                } else if (node is XmlComment) {
                    var comment = (XmlComment)node;

                    // Splits off the version id that ApplyStepIdAttribute appended: "note
                    // AM_VERSIONID=12" gives versionId "12" and body "note ". The DOM comment is
                    // modified in place.
                    if (comment.Data.Contains("AM_VERSIONID")) {
                        string[] splitString = comment.Data.Split(new string[] { "AM_VERSIONID=" }, StringSplitOptions.None);
                        versionId = splitString[1];
                        comment.Data = splitString[0];
                    }
                    aStep = new Comment(currentBlock) { Body = UnescapeCommentBody(comment.Data), StepIndex = stepCount };

                } else if (node is XmlElement) {
                    // All the attribute edits below change the DOM element before its OuterXml is
                    // captured, so the step's stored markup reflects them, and AM_VERSIONID is not
                    // kept in it.
                    XmlElement nElement = (XmlElement)node;
                    string elementName = node.Name;
                    if (nElement.HasAttribute("AM_VERSIONID")) {
                        versionId = nElement.GetAttribute("AM_VERSIONID");
                        nElement.RemoveAttribute("AM_VERSIONID");
                    }
                    // removes run task attribute for BPA plugin from runtime
                    if (InfoManager.IsBPA && nElement.HasAttribute("AM_RUNTASK")) {
                        nElement.RemoveAttribute("AM_RUNTASK");
                    }
                    // handle AMPROCESS email attributes
                    if (nElement.HasAttribute("AM_EMAILTO")) {
                        var emailFrom = "automate@mydomain.example";
                        if (nElement.HasAttribute("AM_EMAILFROM")) {
                            emailFrom = nElement.GetAttribute("AM_EMAILFROM");
                            nElement.RemoveAttribute("AM_EMAILFROM");
                        }
                        var emailTo = nElement.GetAttribute("AM_EMAILTO");
                        nElement.RemoveAttribute("AM_EMAILTO");
                        XmlAttribute newAtt = node.OwnerDocument.CreateAttribute("AM_EMAIL");
                        newAtt.Value = emailTo + ";" + emailFrom;
                        node.Attributes.Append(newAtt);
                    }
                    // Error-handling attributes are normalised into AM_ONERROR. The branches are
                    // exclusive and checked in this order: AM_FAILACTION "4" becomes CONTINUE and
                    // drops any goto, label and break-loop attributes; otherwise a goto label, a
                    // goto step or a break-loop flag is converted. Removed-and-readded attributes
                    // move to the end of the attribute list.
                    if (nElement.HasAttribute("AM_FAILACTION") && nElement.GetAttribute("AM_FAILACTION").Equals("4")) {
                        nElement.RemoveAttribute("AM_FAILACTION");
                        if (nElement.HasAttribute("AM_ONERROR")) {
                            nElement.RemoveAttribute("AM_ONERROR");
                        }
                        XmlAttribute newAtt = node.OwnerDocument.CreateAttribute("AM_ONERROR");
                        newAtt.Value = "CONTINUE";
                        node.Attributes.Append(newAtt);
                        if (nElement.HasAttribute("AM_GOTOLABEL")) {
                            nElement.RemoveAttribute("AM_GOTOLABEL");
                        }
                        if (nElement.HasAttribute("AM_GOTO")) {
                            nElement.RemoveAttribute("AM_GOTO");
                        }
                        if (nElement.HasAttribute("AM_BREAKLOOP")) {
                            nElement.RemoveAttribute("AM_BREAKLOOP");
                        }
                    } else if (nElement.HasAttribute("AM_GOTOLABEL")) {
                        if (nElement.HasAttribute("AM_ONERROR")) {
                            if (!nElement.GetAttribute("AM_ONERROR").Equals("GOTOLABEL", StringComparison.InvariantCultureIgnoreCase)) {
                                var gotoLabelValue = nElement.GetAttribute("AM_GOTOLABEL");
                                nElement.RemoveAttribute("AM_GOTOLABEL");
                                nElement.RemoveAttribute("AM_ONERROR");
                                XmlAttribute newAtt = node.OwnerDocument.CreateAttribute("AM_ONERROR");
                                newAtt.Value = "GOTOLABEL";
                                node.Attributes.Append(newAtt);
                                XmlAttribute newAtt2 = node.OwnerDocument.CreateAttribute("AM_GOTOLABEL");
                                newAtt2.Value = gotoLabelValue;
                                node.Attributes.Append(newAtt2);
                                if (nElement.HasAttribute("AM_GOTO")) {
                                    nElement.RemoveAttribute("AM_GOTO");
                                }
                                if (nElement.HasAttribute("AM_BREAKLOOP")) {
                                    nElement.RemoveAttribute("AM_BREAKLOOP");
                                }
                            }
                        }
                    } else if (nElement.HasAttribute("AM_GOTO")) {
                        var gotoValue = nElement.GetAttribute("AM_GOTO");
                        nElement.RemoveAttribute("AM_GOTO");
                        if (nElement.HasAttribute("AM_ONERROR")) {
                            nElement.RemoveAttribute("AM_ONERROR");
                        }
                        XmlAttribute newAtt = node.OwnerDocument.CreateAttribute("AM_ONERROR");
                        newAtt.Value = "GOTOSTEP";
                        node.Attributes.Append(newAtt);
                        XmlAttribute newAtt2 = node.OwnerDocument.CreateAttribute("AM_GOTOSTEP");
                        newAtt2.Value = gotoValue;
                        node.Attributes.Append(newAtt2);
                        if (nElement.HasAttribute("AM_BREAKLOOP")) {
                            nElement.RemoveAttribute("AM_BREAKLOOP");
                        }
                    } else if (nElement.HasAttribute("AM_BREAKLOOP") && nElement.GetAttribute("AM_BREAKLOOP").Equals("YES", StringComparison.InvariantCultureIgnoreCase)) {
                        nElement.RemoveAttribute("AM_BREAKLOOP");
                        if (nElement.HasAttribute("AM_ONERROR")) {
                            nElement.RemoveAttribute("AM_ONERROR");
                        }
                        XmlAttribute newAtt = node.OwnerDocument.CreateAttribute("AM_ONERROR");
                        newAtt.Value = "BREAKLOOP";
                        node.Attributes.Append(newAtt);
                    }



                    // Not an executable step.. Find out if they're blocks or other blocks?
                    if (string.Equals(elementName, "amlabel", AttributeNameComparionType)) {
                        var activity = nElement.GetAttribute("ACTIVITY");
                        if (string.Equals(activity, "goto", AttributeNameComparionType)) {//is convert old goto to executaeble step.
                            aStep = new ExecutableStep(currentBlock, node.OuterXml) { StepIndex = stepCount };
                        } else {
                            aStep = new Label(currentBlock, node.OuterXml) { Name = nElement.GetAttribute("LABELNAME"), StepIndex = stepCount };
                        }
                    } else if (string.Equals(elementName, "amregion", AttributeNameComparionType)) {
                        string description = nElement.GetAttribute(cs("NAME"));
                        // The Region is both the step added to the current block and the new
                        // current block, so the following steps nest inside it until an
                        // AMENDREGION.
                        if (!RegionsAsComments) {
                            bool isCollapsed = AmlUtilities.BooleanFromStringValue(nElement.GetAttribute(cs("COLLAPSED")), false);
                            string recordingId = nElement.GetAttribute(cs("RECORDINGID"));
                            // revert region to actual step
                            var region = new Region(currentBlock) { Description = description, IsExpanded = !isCollapsed, RecordingId = recordingId, StepIndex = stepCount };
                            blockStepNode = region;
                            aStep = region;
                        } else {
                            // In comment mode regions do not nest; the region name becomes part of
                            // a comment body.
                            aStep = new Comment(currentBlock) { Body = UnescapeCommentBody("*RUNTIME REGION COMMENT: " + description), StepIndex = stepCount };
                        }
                    } else {
                        // A missing AM_ENABLED counts as enabled. This flag decides below whether
                        // a new block becomes the current container.
                        bool isEnabled = AmlUtilities.BooleanFromStringValue(nElement.GetAttribute(cs("AM_ENABLED")), true);

                        bool isCaseBlock = false;

                        var activity = nElement.GetAttribute("ACTIVITY");

                        // AMELSE is looked up as the AMIF action with activity "amelse", which
                        // later makes it a plain step inside the open block instead of a new
                        // block. AMCASE is looked up as AMSELECTCASE, but the created block keeps
                        // the ElementName "AMCASE".
                        if (string.Equals(elementName, "amelse", AttributeNameComparionType)) {
                            elementName = "AMIF";
                            activity = "amelse";
                        } else if (string.Equals(elementName, "amcase", AttributeNameComparionType)) {
                            elementName = "AMSELECTCASE"; // AMCASE branches were replaced with AMSELECTCASE
                            isCaseBlock = true;
                        }

                        ActivityInfo inputActivity = null;
                        ActionInfo actionInfo = null;
                        // Takes the first action whose Tag matches the element name, ignoring
                        // case. An empty activity uses the action's default activity, and an
                        // activity whose Id matches replaces it; a non-empty activity with no
                        // match leaves inputActivity null. With no plugin coordinator every
                        // element takes the fallback below.
                        if(pc != null) {
                            foreach(var action in pc.GetActionInstances()) {
                                if( string.Equals(action.Tag, elementName, StringComparison.InvariantCultureIgnoreCase)) {
                                    // get activity
                                    actionInfo = action;
                                    if (String.IsNullOrEmpty(activity))
                                        inputActivity = action.DefaultActivity;
                                    foreach (ActivityInfo parsedActivity in action.Activities) {
                                        if (String.Equals(parsedActivity.Id, activity, StringComparison.InvariantCultureIgnoreCase)) {
                                            inputActivity = parsedActivity;
                                            break;
                                        }
                                    }
                                    break;
                                }
                            }
                            
                        }


                        // Work out what it means to the Program Display Arrangement
                        ActivityType aType = 0;
                        string nodeText = node.OuterXml;
                        // Fallback classification is by exact uppercase element name: AMLOOP
                        // counts as a mid-block, AMIF and AMSWITCH as block starts, anything else
                        // as executable. An AMELSE whose activity is not found lands here as AMIF
                        // and so takes the start-block branch, where "amelse" turns it into a
                        // plain step.
                        if (inputActivity == null) {
                            System.Diagnostics.Debug.WriteLine(String.Format("Could not find activity for {0}/{1}", elementName, activity));
                            switch (elementName) {
                                case "AMLOOP": aType = ActivityType.MidBlock; break;
                                case "AMIF":
                                case "AMSWITCH":
                                aType = ActivityType.StartBlock;
                                break;
                                default: aType = ActivityType.Executable; break;
                            }
                        } else {
                            // The block role comes from the ActivityAttribute on the activity's
                            // runtime type.
                            var attr = AmPluginComponent.GetFirstAttribute<ActivityAttribute>(inputActivity.GetType());
                            aType = attr.Type;
                        }
                        // When the markup is upgraded, nodeText differs from the element's
                        // OuterXml and every step created below stores the upgraded text.
                        if (actionInfo != null && taskVersion < newIdForUnassinedStepNumbers) {
                            nodeText = actionInfo.UpgradeAML3(node.OuterXml, taskVersion);
                        }

                        if (elementName == "AMENDREGION") {
                            if (RegionsAsComments) {
                                aStep = new Comment(currentBlock) { Body = UnescapeCommentBody("*RUNTIME END REGION COMMENT"), StepIndex = stepCount };
                            } else {
                                if (currentBlock is Region) {
                                    isEndAction = true;
                                }
                                aStep = new EndRegion(currentBlock, nodeText) { StepIndex = stepCount };
                            }
                        } else {
                            aStep = new ExecutableStep(currentBlock, nodeText) { StepIndex = stepCount };
                        }

                        // A block-type element whose ACTIVITY is exactly "end" closes a block, so
                        // <AMIF ACTIVITY="end"/> is treated as an end step.
                        if ((aType == ActivityType.MidBlock || aType == ActivityType.StartBlock) && activity == "end") {
                            aType = ActivityType.EndBlock;
                        }


                        // What do we create now?
                        switch (aType) {
                            // The closing step is placed in the current block. Unless the step
                            // reports itself disabled, the loop climbs from the current block
                            // through ExecutableBlock parents looking for one with the same
                            // ActionTag; it stops at the first other block type, such as a Region
                            // or the function, and then nothing is closed.
                            case ActivityType.EndBlock:
                                aStep = new ExecutableStep(currentBlock, nodeText) { StepIndex = stepCount };
                                if (!aStep.IsDisabled) {
                                    bool checkToken = false;
                                    IStepBlock checkBlock = currentBlock;
                                    while (!checkToken) {
                                        if (checkBlock is ExecutableBlock) {
                                            ExecutableBlock exeBlock = (ExecutableBlock)checkBlock;
                                            isEndAction = exeBlock.AmlParameters.ActionTag == ((ExecutableStep)aStep).AmlParameters.ActionTag;
                                            checkToken = isEndAction;
                                            if (!checkToken) {
                                                checkBlock = exeBlock.Parent;
                                            }
                                        } else {
                                            checkToken = true;
                                        }
                                    }

                                    // check for broken nests.
                                    if (isEndAction) {
                                        while (checkBlock != currentBlock) {
                                            currentBlock = blocks.Pop();
                                        }
                                    }
                                }
                                break;
                            case ActivityType.MidBlock:
                            case ActivityType.StartBlock:
                            case ActivityType.RegionBlock:
                            // "amelse" stays a plain step in the open AMIF block. Every other
                            // start, mid or region activity creates an ExecutableBlock, which
                            // becomes the new current block only when enabled; a disabled one
                            // holds no children, matching WriteBlock.
                            if (activity == "amelse") {
                                aStep = new ExecutableStep(currentBlock, nodeText) { StepIndex = stepCount };
                            } else {
                                ExecutableBlock newBlockNode = new ExecutableBlock(currentBlock, nodeText);
                                newBlockNode.StepIndex = stepCount;
                                if (isCaseBlock) {
                                    newBlockNode.ElementName = "AMCASE";
                                } else {
                                    newBlockNode.ElementName = elementName;
                                }

                                if (isEnabled) {
                                    blockStepNode = newBlockNode;
                                }
                                aStep = newBlockNode;
                            }
                            break;
                            case ActivityType.Executable:
                            default:
                            // An AMENDREGION closes the open block only when the current block is
                            // a Region; anywhere else it becomes an EndRegion step without
                            // changing nesting.
                            if (elementName == "AMENDREGION") {
                                if (RegionsAsComments) {
                                    aStep = new Comment(currentBlock) { Body = UnescapeCommentBody("*RUNTIME END REGION COMMENT"), StepIndex = stepCount };
                                } else {
                                    if (currentBlock is Region) {
                                        isEndAction = true;
                                    }
                                    aStep = new EndRegion(currentBlock, nodeText) { StepIndex = stepCount };
                                }
                            } else {
                                aStep = new ExecutableStep(currentBlock, nodeText) { StepIndex = stepCount };
                            }
                            break;
                        }
                    }


                    if (aStep != null) {
                        // Only an explicit AM_ENABLED changes IsDisabled; the attribute is then
                        // removed from the DOM element.
                        string disabled = nElement.GetAttribute("AM_ENABLED");
                        if (!string.IsNullOrEmpty(disabled)) {
                            aStep.IsDisabled = !AmlUtilities.BooleanFromStringValue(disabled, false);
                            nElement.RemoveAttribute("AM_ENABLED");
                        }
                    }
                }

                // Each created step gets its version id, if any, and the current indentation, and
                // is added before nesting changes, so an opening block sits in its parent and a
                // closing step sits in the block it closes. An end step with an empty stack leaves
                // the current block unchanged.
                if (aStep != null) {
                    if (!string.IsNullOrEmpty(versionId)) {
                        aStep.VersionId = versionId;
                    }
                    aStep.Indentation = Indentation;
                    currentBlock.Steps.Add(aStep);
                    if (blockStepNode != null) {
                        blocks.Push(currentBlock);
                        currentBlock = blockStepNode;
                    } else if (isEndAction) {
                        // Should be the same block type
                        if (blocks.Count > 0)
                            currentBlock = blocks.Pop();
                    }
                    stepCount++;
                }
            }
        }
        #endregion

        /// <summary>
        /// Writes the function markup into a temporary TaskFunctions element and stores its
        /// encrypted InnerXml in AMLEncryptedData; task.Functions is not changed. DecryptAML wraps
        /// the decrypted text in the same two elements before parsing.
        /// </summary>
        public override void EncryptAML(Task task, string Password) {
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.PreserveWhitespace = true;
            xmlDoc.LoadXml(cs("<AutoMateTask><TaskFunctions></TaskFunctions></AutoMateTask>"));
            var objXmlNodeList = xmlDoc.SelectNodes(cs("//TaskFunctions"));
            var enNode = objXmlNodeList[0];
            WriteFunctionsContentsXml(enNode, task);
            task.AMLEncryptedData = StringManager.EncryptAutoMateString(enNode.InnerXml, Password);
        }

        /// <summary>
        /// Sections are appended in the order TaskInfo, ManagedTask, TaskVariables, TaskFunctions,
        /// TaskAttachments. The readers find each section by XPath, so order is not needed on read,
        /// but ManagedTask must stay a direct child of the root.
        /// </summary>
        public override string Serialize(Task task) {
            XmlDocument XMLDoc = new XmlDocument() { PreserveWhitespace = true };

            XMLDoc.LoadXml(cs("<AutoMateTask><TaskInfo></TaskInfo></AutoMateTask>"));
            XmlNode aml = XMLDoc.DocumentElement;
            XmlNode aTaskHeaders = XMLDoc.SelectSingleNode(cs("//TaskInfo"));
            WriteTaskHeaders(aTaskHeaders, task);
            if (task.HasManagedTaskProperties)
                WriteManagedTaskProperties(aml, task.ManagedTaskProperties);
            WriteVariables(aml, task);
            WriteFunctions(aml, task);
            WriteAttachmentContents(aml, task);

            XmlWriterSettings setting = new XmlWriterSettings();
            setting.Indent = true;
            setting.Encoding = UTF8Encoding.UTF8;
            UTF8StringWriter strWriter = new UTF8StringWriter();
            XmlWriter writer = XmlWriter.Create(strWriter, setting);
            XMLDoc.WriteTo(writer);
            writer.Flush();
            string returnValue = strWriter.GetStringBuilder().ToString();
            return returnValue;
        }

        /// <summary>
        /// Writes the serialized text to the local file path of the Uri.
        /// </summary>
        public override void WriteAs(Task task, Uri uri) {
            FileUtilities.WriteAllText(uri.LocalPath, this.Serialize(task));
        }

        /// <summary>
        /// Steps are written unversioned, so no AM_VERSIONID appears in the fragment, and only the
        /// wrapper's InnerXml is returned, without the PasteSection element itself.
        /// </summary>
        public override string Serialize(List<BaseStep> steps) {
            StringBuilder stepString = new StringBuilder();
            // The steps are written as a function's steps, in the markup that Read(stepsAML, pc)
            // pastes back.
            var stepsBlock = new Function();
            foreach (var step in steps) {
                stepsBlock.Steps.Add(step);
            }
            XmlDocument stepsDoc = new XmlDocument() { PreserveWhitespace = true };
            stepsDoc.LoadXml("<PasteSection/>");
            WriteBlock(stepsDoc.DocumentElement, stepsBlock, false);
            stepString.Append(stepsDoc.DocumentElement.InnerXml);
            return stepString.ToString();
        }

        /// <summary>
        /// Does nothing for unencrypted tasks. A wrong password is detected either by the decrypt
        /// call throwing or by its output equalling its input, and both cases raise
        /// TaskSerializerBadPasswordException. AMLEncryptedData is cleared only after the functions
        /// parse; functions are added to any already present.
        /// </summary>
        public override void DecryptAML(Task task, string Password, IPluginCoordinator pc) {
            if (task.AMLIsEncrypted) {
                string decryptedText = string.Empty;
                try {
                    decryptedText = StringManager.DecryptAutoMateString(task.AMLEncryptedData, Password);
                    if (decryptedText == task.AMLEncryptedData)
                        throw new TaskSerializerBadPasswordException();
                } catch {
                    throw new TaskSerializerBadPasswordException();
                }
                try {

                    XmlDocument xmlDoc = new XmlDocument();
                    xmlDoc.PreserveWhitespace = true; //To make sure everything after the xml version declaration is preserved
                    xmlDoc.LoadXml(cs("<AutoMateTask><TaskFunctions>") + decryptedText + cs("</TaskFunctions></AutoMateTask>"));
                    ParseFunctions(xmlDoc, task, pc);
                    task.AMLEncryptedData = string.Empty;
                } catch {
                    throw new Exception("AML could not be decrypted");
                }
            }
        }

        /// <summary>
        /// Runtime reads load regions as comment steps instead of nested Region blocks.
        /// </summary>
        public override Task ReadRuntime(Uri uri, IPluginCoordinator pc) {
            return Read(uri, pc, true);
        }
        public override Task Deserialize(string AML, IPluginCoordinator pc) {
            Task task = new Task();
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.PreserveWhitespace = true; //To make sure everything after the xml version declaration is preserved

            try {
                if (!string.IsNullOrWhiteSpace(AML)) {
                    AML = AML.Replace("\u0003", "&amp;#x3");
                    xmlDoc.LoadXml(AML);
                    task.IsVersioned = xmlDoc.InnerXml.IndexOf("AM_VERSIONID") > 0;
                    LoadSections(xmlDoc, task, pc, false);
                }
            } catch (Exception ex) {
                throw new Exception("Not a valid task file format.", ex);
            }
            return task;
        }

        /// <summary>
        /// Sets the region mode before any steps are read, then fills the managed settings, header,
        /// variables, attachments and functions in that order. The task name comes from the managed
        /// settings only when they supply a non-empty name.
        /// </summary>
        private void LoadSections(XmlDocument taskXmlDoc, Task task, IPluginCoordinator pc, bool CommentRegions) {
            RegionsAsComments = CommentRegions;
            ReadManagedTaskProperties(taskXmlDoc, task);
            ReadTaskHeaders(taskXmlDoc, task);
            ReadVariables(taskXmlDoc, task);
            ReadAttachments(taskXmlDoc, task);
            ReadFunctions(taskXmlDoc, task, pc);

            if (task.HasManagedTaskProperties && !string.IsNullOrEmpty(task.ManagedTaskProperties.Name))
                task.Name = task.ManagedTaskProperties.Name;
        }

        /// <summary>
        /// A zero-length file gives a task with no sections, named after the file. A missing file
        /// surfaces as the original FileNotFoundException, access errors are wrapped with the path,
        /// and any other failure is reported as an invalid task file.
        /// </summary>
        public override Task Read(Uri uri, IPluginCoordinator pc, bool CommentRegions) {
            Task task = new Task();
            task.Uri = uri;
            var path = uri.LocalPath;
            XmlDocument taskXmlDoc = new XmlDocument();
            taskXmlDoc.PreserveWhitespace = true;

            try {
                // Only attempt when the file has data...
                FileInfo fi = new FileInfo(path);
                long lengthFromFileInfo = fi.Length;

                if (lengthFromFileInfo > 0) {
                    taskXmlDoc.Load(path);
                    task.IsVersioned = taskXmlDoc.InnerXml.IndexOf("AM_VERSIONID") > 0;
                    LoadSections(taskXmlDoc, task, pc, CommentRegions);
                }

                if (task.HasManagedTaskProperties && !string.IsNullOrEmpty(task.ManagedTaskProperties.Name))
                    task.Name = task.ManagedTaskProperties.Name;
                else
                    task.Name = Path.GetFileName(path);
            } catch (FileNotFoundException) {
                throw;
            } catch (UnauthorizedAccessException ex) {
                throw new Exception("Unable to access task file at " + path + ".", ex);
            } catch (Exception ex) {
                throw new Exception("Not a valid task file format.", ex);
            }
            return task;
        }

        #region Steps dealing with delegates
        /// <summary>
        /// Parses a pasted fragment such as the one Serialize(steps) produces. The fragment is
        /// wrapped in a PasteSection element, comment bodies are escaped, and steps are rebuilt
        /// with version 11.0 so recognised actions get the upgrade pass. Any exception is caught
        /// and the steps built before it are returned, which may be none.
        /// </summary>
        public override List<IStep> Read(string stepsAML, IPluginCoordinator pc) {
            RegionsAsComments = false;
            IStepBlock rootBlock = new Function();
            stepsAML = String.Format("<?xml version=\"1.0\" ?><PasteSection>{0}</PasteSection>", stepsAML);
            XmlDocument stepXmlDoc = new XmlDocument();
            stepXmlDoc.PreserveWhitespace = true; //To make sure everything after the xml version declaration is preserved
            try {
                int indexOfSegment = 0;
                StringBuilder cleanedXml = new StringBuilder();
                // Pasted steps can carry comments whose bodies contain hyphens, which XML does not
                // allow as "--" or as a final "-". This loop rewrites every hyphen inside a
                // comment body as "&#45;" before parsing, the same escaping EscapeCommentBody
                // applies on write. Only comments closed by "-->" followed by Environment.NewLine
                // are rewritten. A comment closed any other way, and everything after it, is
                // appended unchanged.
                while (indexOfSegment < stepsAML.Length - 1) {
                    string subString = stepsAML.Substring(indexOfSegment);
                    int startOfComment = subString.IndexOf("<!--");
                    if(startOfComment < 0) {
                        cleanedXml.Append(stepsAML.Substring(indexOfSegment));
                        break;
                    }

                    // endOfComment is measured from the comment's "<!--", not from indexOfSegment.
                    // The body is therefore Substring(startOfComment + 4, endOfComment - 4). For
                    // "<!--a-b-->" plus a newline, endOfComment is 7 and the body is "a-b", which
                    // is rewritten as "a&#45;b".
                    int endOfComment = subString.Substring(startOfComment).IndexOf("-->" + Environment.NewLine);
                    if(endOfComment <0){
                        cleanedXml.Append(stepsAML.Substring(indexOfSegment));
                        break;
                    }
                    // Each pass after a comment resumes at the newline that follows its "-->", so
                    // a later comment always starts past index 0 and this branch copies the
                    // preceding text together with the "<!--" opener.
                    if(startOfComment>0) {
                        cleanedXml.Append(subString.Substring(0,startOfComment+4));
                    }
                    cleanedXml.Append(subString.Substring(startOfComment + 4, endOfComment - 4).Replace("-", "&#45;") + "-->");
                    // Moves to just after the "-->": with indexOfSegment 0, startOfComment 20 and
                    // endOfComment 7, the next pass starts at 30, the newline after the comment.
                    indexOfSegment = indexOfSegment + startOfComment + endOfComment + 3;
                }

                stepXmlDoc.LoadXml(cleanedXml.ToString());
                var node = stepXmlDoc.SelectSingleNode("//PasteSection");
                ReadNodesSequentially(node, rootBlock, pc, new Version(11, 0));
            } catch  {
            }

            return rootBlock.Steps;
        }
        #endregion
    }
}
