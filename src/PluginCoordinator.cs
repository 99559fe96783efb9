/*
 * Builds lookup tables that map plugin action and activity types to one shared instance each, and
 * answers lookups by type or by tag and id. The libraryRoot constructor loads a fixed list of
 * plugin assemblies from disk and scans them for PluginInfo classes. The parameterless one asks
 * PluginsFactoryUI for action tags and registers each tag's action with its presentation. Both
 * fill ActionTypeMap and ActivityTypeMap keyed by runtime type, keeping the first instance
 * registered for a type and skipping later ones; lookups afterwards only read the maps.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Diagnostics;
using AutoMate.Plugins;
using AutoMate.Plugins.UI;
using AutoMate.PluginsFactory.UI;

namespace AutoMate.Tasks
{
    public class PluginCoordinator : IPluginCoordinator
    {
        protected PluginsFactoryUI AppPluginsFactoryUI { get; set; }
        /// <summary>
        /// Keyed by the runtime type of each ActionInfo, so one entry stands for every instance of
        /// that class.
        /// </summary>
        protected Dictionary<Type, ActionInfo> ActionTypeMap { get; set; }
        protected Dictionary<Type, ActivityInfo> ActivityTypeMap { get; set; }
        protected List<string> ActionTags { get; set; }
        /// <summary>
        /// Filled only by the parameterless constructor; AddTypeMap indexes it, so an action's
        /// presentation must be stored here before that action is mapped.
        /// </summary>
        protected Dictionary<ActionInfo, ActionPresentation> ActionPresentations { get; set; }

        /// <summary>
        /// Set only by the libraryRoot constructor; GetLibraries and GetRuntimeLibraryPath read
        /// them.
        /// </summary>
        private List<string> _LibraryPaths;
        private string _LibraryRoot;

        public PluginCoordinator(string libraryRoot)
        {
            _LibraryRoot = libraryRoot;

            ActionTypeMap = new Dictionary<Type, ActionInfo>();
            ActivityTypeMap = new Dictionary<Type, ActivityInfo>();

            // Plain assembly names without an extension; LoadLibraries appends ".dll" and
            // GetRuntimeLibraryPath appends ".Runtime.dll".
            _LibraryPaths = new List<string>( new string[]
            {
                "AutoMate.Plugins.ActiveDirectory",
                "AutoMate.Plugins.Advanced",
                "AutoMate.Plugins.Amazon",
                "AutoMate.Plugins.Azure",
                "AutoMate.Plugins.Core",
                "AutoMate.Plugins.Crm",
                "AutoMate.Plugins.Cryptography",
                "AutoMate.Plugins.Database",
                "AutoMate.Plugins.Dialogs",
                "AutoMate.Plugins.Dissection",
                "AutoMate.Plugins.Email",
                "AutoMate.Plugins.Excel",
                "AutoMate.Plugins.File",
                "AutoMate.Plugins.Ftp",
                "AutoMate.Plugins.BrareRa",
                "AutoMate.Plugins.Msmq",
                "AutoMate.Plugins.Multimedia",
                "AutoMate.Plugins.Network",
                "AutoMate.Plugins.OCR",
                "AutoMate.Plugins.PowerShell",
                "AutoMate.Plugins.SharePoint",
                "AutoMate.Plugins.SNMP",
                "AutoMate.Plugins.System",
                "AutoMate.Plugins.Terminal",
                "AutoMate.Plugins.Text",
                "AutoMate.Plugins.VmWare",
                "AutoMate.Plugins.Xml"
            } );

            // Runs last, once both maps exist, because loading adds to them.
            LoadLibraries();
        }

        private void LoadLibraries()
        {
            foreach(var libraryPath in _LibraryPaths)
            {
                // Joins the root with the name plus ".dll", so "AutoMate.Plugins.Core" becomes
                // <root>\AutoMate.Plugins.Core.dll.
                var libFilename = Path.Combine(_LibraryRoot, libraryPath + ".dll");

                LoadInfoLibrary(libFilename);
            }
        }

        private void LoadInfoLibrary(string path)
        {
            // Load the library as an assembly
            Assembly asm = null;
            Type[] exportedTypes = null;
            // A file that is missing, can't be loaded, or whose types can't be listed is written
            // to debug output and skipped, so the remaining libraries still load.
            try
            {
                asm = Assembly.LoadFile(path);
                exportedTypes = asm.GetExportedTypes();
            }
            catch (Exception ex)
            {
                Debug.WriteLine("Cannot load \"" + path + "\": " + ex.Message);
                return;
            }


            foreach (var exportedType in exportedTypes)
            {
                // IsSubclassOf excludes PluginInfo itself, so only derived types are created, each
                // through its public parameterless constructor.
                if (!exportedType.IsSubclassOf(typeof(PluginInfo)))
                {
                    continue;
                }

                var info = (PluginInfo)Activator.CreateInstance(exportedType);

 
                info.Initialize(null);

                // Add the actions and activities to known types.
                foreach (var action in info.Actions)
                {
                    var actionType = action.GetType();
                    // An action type already seen, from this library or an earlier one, is skipped
                    // along with all its activities, so its first instance stays registered.
                    if(ActionTypeMap.ContainsKey(actionType))
                    {
                        continue;
                    }

                    foreach (var activity in action.Activities)
                    {
                        var activityType = activity.GetType();
                        
                        if (ActivityTypeMap.ContainsKey(activityType))
                        {
                            continue;
                        }

                        // Activity types are keyed separately, so an activity type shared by two
                        // actions is kept once, from the first action.
                        ActivityTypeMap.Add(activityType, activity);
                    }

                    // Added after its activities and only for an action type not yet present, so
                    // this Add can't hit a duplicate key.
                    ActionTypeMap.Add(actionType, action);
                }

            }
        }

        public PluginCoordinator()
        {
            ActionTypeMap = new Dictionary<Type, ActionInfo>();
            ActivityTypeMap = new Dictionary<Type, ActivityInfo>();
            ActionPresentations = new Dictionary<ActionInfo, ActionPresentation>();
            AppPluginsFactoryUI = new PluginsFactoryUI();
            // The tags arrive as one comma-separated string. Splitting keeps surrounding spaces,
            // so "a, b" yields "a" and " b"; an empty or whitespace string gives no tags.
            if(!string.IsNullOrWhiteSpace(AppPluginsFactoryUI.ActionTags))
            {
                ActionTags = AppPluginsFactoryUI.ActionTags.Split(',').ToList();
            }
            else
            {
                ActionTags = new List<string>();
            }

            // Called after the maps, ActionPresentations and ActionTags exist, because it reads
            // and fills all of them. As a virtual call from a constructor, an override runs before
            // a derived constructor's body.
            InitializeActionModels();
        }

        /// <summary>
        /// returns the names of the Info libraries
        /// </summary>
        public IEnumerable<string> GetLibraries()
        {
            // Hands out the list field itself rather than a copy.
            return _LibraryPaths;
        }

        public string GetRuntimeLibraryPath(string infoLibrary)
        {
            // Unlike LoadLibraries, this adds ".Runtime.dll", so "AutoMate.Plugins.Core" becomes
            // <root>\AutoMate.Plugins.Core.Runtime.dll.
            return Path.Combine(_LibraryRoot, infoLibrary + ".Runtime.dll");
        }

        public ActionInfo GetActionInstance(Type actionInfoType)
        {
            // Lookup is by exact runtime type, so a base or derived type of a registered action
            // returns null.
            if (ActionTypeMap.ContainsKey(actionInfoType))
                return ActionTypeMap[actionInfoType];

            return null;
        }

        public IEnumerable<ActionInfo> GetActionInstances()
        {
            // A deferred iterator: values are read as the caller enumerates, and changing the map
            // during enumeration throws InvalidOperationException.
            foreach (var action in ActionTypeMap.Values)
                yield return action;
        }

        public ActivityInfo GetActivityInstance(Type activityInfoType)
        {
            if (ActivityTypeMap.ContainsKey(activityInfoType))
                return ActivityTypeMap[activityInfoType];

            return null;
        }

        public ActivityInfo GetActivityInfo(AmlParam amlParam, out bool FoundAction)
        {
			// FoundAction is true when an action's tag matched, even if none of its activities did.
            return GetActivityInfo(amlParam.ActionTag, amlParam.ActivityId, out FoundAction);
        }

        public ActivityInfo GetActivityInfo(AmlParam amlParam)
        {
            return GetActivityInfo(amlParam.ActionTag, amlParam.ActivityId, out _);
        }

        internal ActivityInfo GetActivityInfo(string actionName, string activityName, out bool FoundAction)
        {
            FoundAction = false;
            // Three tags that aren't actions of their own are rewritten first. "amelse" becomes
            // activity amelse of AMIF, and "ambreak" becomes activity ambreak of AMLOOP. "amcase"
            // becomes AMSELECTCASE, keeping a given activity id and using amcase only when none is
            // given, so ("amcase", null) looks up AMSELECTCASE/amcase.
            if(string.Equals(actionName, "amelse", StringComparison.InvariantCultureIgnoreCase))
            {
                actionName = "AMIF";
                activityName = "amelse";
            }
            else if(string.Equals(actionName, "amcase", StringComparison.InvariantCultureIgnoreCase))
            {
                actionName = "AMSELECTCASE";
                if (string.IsNullOrEmpty(activityName))
                {
                    activityName = "amcase";
                }
            }
            else if(string.Equals(actionName, "ambreak", StringComparison.InvariantCultureIgnoreCase))
            {
                actionName = "AMLOOP";
                activityName = "ambreak";
            }


            ActivityInfo activityInfo = null;

            // first find the action by name
            foreach (var actionInfo in ActionTypeMap.Values)
            {
                // Tags compare without regard to case, so "AMIF" matches a tag of "amif"; only the
                // first action in map order with that tag is searched.
                if (string.Equals(actionInfo.Tag, actionName, StringComparison.InvariantCultureIgnoreCase))
                {
                    FoundAction = true;
                    // With no activity id, DefaultActivity is the answer unless some activity's Id
                    // also equals that empty or null name. With an id that no activity has, the
                    // result stays null.
                    if(string.IsNullOrEmpty(activityName))
                    {
                        activityInfo = actionInfo.DefaultActivity;
                    }
                    

                    // find the activity by (short) name
                    foreach (var activity in actionInfo.Activities)
                    {
                        if (string.Equals(activity.Id, activityName, StringComparison.InvariantCultureIgnoreCase))
                        {
                            activityInfo = activity;
                            break;
                        }
                    }

                    // break from the action loop
                    break;
                }
            }

			return activityInfo;
		}

        protected virtual void InitializeActionModels()
        {
            foreach (var actionTag in ActionTags)
            {
                // Returns the action and its presentation as a pair, or null for a tag the factory
                // doesn't know, which is logged and skipped.
                var data = AppPluginsFactoryUI.GetActionData(actionTag);
                if (data == null)
                {
                    Debug.WriteLine("Couldnt load action data for {0}", actionTag);
                    continue;
                }

                // If two tags return an equal ActionInfo, the Add below throws ArgumentException
                // for the duplicate key.
                var actionInfo = data.Item1;
                var actionPresentation = data.Item2;
                
                // register the data (save lookup time)
				ActionPresentations.Add(actionInfo, actionPresentation);

                // AddTypeMap reads ActionPresentations[actionInfo], so the presentation must be
                // stored first or the indexer throws KeyNotFoundException.
                AddTypeMap(actionInfo);
            }
        }

      
        private void AddTypeMap(ActionInfo actionInfo)
        {
            
            var actionType = actionInfo.GetType();
            // A type already mapped keeps its first instance and skips all of its activities.
            if (ActionTypeMap.ContainsKey(actionType)) return; // dup

            foreach (var activityInfo in actionInfo.Activities)
            {
                var activityType = activityInfo.GetType();
                // Activity types seen before are skipped ahead of the presentation lookup, so only
                // newly added activities reach the steps below.
                if(ActivityTypeMap.ContainsKey(activityType))
                {
                    continue;
                }
                else
                {
                    ActivityTypeMap.Add(activityType, activityInfo);
                }

                // we're using the activity presentation (UI info) attribute to
                // abstractly use the ActivityInfo instance via the runtime type.

                var presentationType = ActionPresentations[actionInfo].GetEditor(activityInfo);
                var activityPresentation = (ActivityPresentationAttribute)presentationType.GetCustomAttributes(typeof(ActivityPresentationAttribute), false).FirstOrDefault();
                if(activityPresentation == null)
                {
                    continue;
                }

                var presentsActivityInfoType = activityPresentation.Presents;
                var activityAttribute = (ActivityAttribute)presentsActivityInfoType.GetCustomAttributes(typeof(ActivityAttribute), false).FirstOrDefault();
                if(activityAttribute == null)
                {
                    continue;
                }

                if(activityAttribute.BelongsTo == null)
                {
                    continue;
                }

                if(!ActivityTypeMap.ContainsKey(presentsActivityInfoType))
                {
                    continue;
                }
            }

            // Reached for every action type not yet mapped, once its activities have been
            // processed.
            ActionTypeMap.Add(actionType, actionInfo);
        }
    }
}
