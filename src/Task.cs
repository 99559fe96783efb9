/*
 * Models a whole task: its functions, attachments, variables, an optional managed-properties
 * object and its version fields, serialized as a data contract. A new task starts with one private
 * function named Main, which GetMainFunction finds through a case-insensitive name lookup. Only
 * Uri, Functions, Attachments and Variables are marked DataMember, so the other properties are
 * outside the data contract. Equality compares the versions, MetaGuid, and whether managed
 * properties exist, then the variables, attachments and functions pairwise in order, and finally
 * the managed properties themselves when present.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using AutoMate.Constructs.v11;

namespace AutoMate.Tasks
{
    [DataContract]
    [KnownType(typeof(Function))]
    [KnownType(typeof(Attachment))]
    [KnownType(typeof(ManagedTaskConstruct))]
    public class Task
    {
        /// <summary>
        /// Set together by UpdateVersion. The string properties parse into these fields and format
        /// from them.
        /// </summary>
        System.Version _TaskVersion;
        System.Version _MinVersion;

        public Task()
        {
            // Sets the fixed versions first. Name, MetaGuid, AMLEncryptedData and
            // ExternalVariables stay null.
            UpdateVersion();
            ManagedTaskProperties = null;
            Uri = null;
            Functions = new List<Function>();
            Attachments = new List<Attachment>();
            Variables = new List<Variable>();
            IsVersioned = false;

            // A new task holds only this one function, and GetMainFunction looks it up by this
            // name.
            Functions.Add(new Function()
            {
                Name = "Main",
                Accessibility = AccessLevel.Private
            });
        }


        public String Name { get; set; }


        public Boolean IsVersioned { get; set; }


        public ManagedTaskConstruct ManagedTaskProperties { get; private set; }


        public Boolean HasManagedTaskProperties
        {
            get { return ManagedTaskProperties != null; }
        }


        public Boolean AMLIsEncrypted
        {
            // True for any non-empty encrypted payload. No decryption happens here.
            get { return !String.IsNullOrEmpty(AMLEncryptedData); }
        }


        public String AMLEncryptedData { get; set; }


        public System.Version TaskVersion
        {
            get
            {
                return _TaskVersion;
            }
        }

        public System.Version MinVersion
        {
            get
            {
                return _MinVersion;
            }
        }


        public System.String TaskVersionString
        {
            get { return _TaskVersion.ToString(); }
            // Parsed with System.Version, so a string such as "1.2" works, but an empty or
            // malformed string throws.
            set { _TaskVersion = new System.Version(value); }
        }

        public String MinVersionString
        {
            get { return _MinVersion.ToString(); }
            set { _MinVersion = new System.Version(value); }
        }

        public String MetaGuid { get; set; }

        [DataMember()] public Uri Uri { get; set; }

        [DataMember()] public List<Function> Functions { get; private set; }

        [DataMember()] public List<Attachment> Attachments { get; private set; }


        [DataMember()] public List<Variable> Variables { get; private set; }

        public List<Variable> ExternalVariables { get; set; }


        public ManagedTaskConstruct CreateManagedTaskProperties()
        {
            // Creates the object only when none exists, so repeated calls return the same
            // instance.
            if (!HasManagedTaskProperties)
                ManagedTaskProperties = new ManagedTaskConstruct();

            return ManagedTaskProperties;
        }

        public void ReplaceManagedTaskProperties(ManagedTaskConstruct theTaskPropertiesConstruct)
        {
            // Accepts null, which makes HasManagedTaskProperties false, the same as
            // RemoveManagedTaskProperties.
            ManagedTaskProperties = theTaskPropertiesConstruct;
        }

        public void RemoveManagedTaskProperties()
        {
            ManagedTaskProperties = null;
        }

        /// <summary>
        /// This function sets the version and minimum version of the Task.
        /// </summary>
        public void UpdateVersion()
        {
            // Overwrites any version set through the string setters with the fixed version written
            // here, and resets the minimum to zero.
            _TaskVersion = new System.Version("22.1.0.64");
            _MinVersion = new System.Version("0.0.0.0");
        }

        /// <summary>
        /// This function is used to get the list a function names that are associated with the current Task.
        /// </summary>
        /// <returns>
        /// examples:
        /// ["Main", "DoSomething"]
        /// </returns>
        public List<String> FunctionNames()
        {
            // Returns names in list order, which begins with Main for a new task. Null names are
            // kept in the list.
            return (from x in Functions
                    select x.Name).ToList();
        }

        /// <summary>
        /// This function is used to get the Main Function
        /// </summary>
        /// <returns></returns>
        public Function GetMainFunction()
        {
            return GetFunction("Main");
        }

        /// <summary>
        /// This function is used to fetch the a function by the name used to call the function
        /// </summary>
        /// <param name="FunctionName">The name of the Function to fetch</param>
        /// <returns></returns>
        public Function GetFunction(String FunctionName)
        {
            foreach (Function indexFunction in Functions)
            {
                // Returns the first function whose name matches ignoring case, or null when none
                // does.
                if (String.Equals(indexFunction.Name, FunctionName, StringComparison.InvariantCultureIgnoreCase))
                {
                    return indexFunction;
                }
            }

            return null;
        }

        /// <summary>
        /// This function adds any default functions that are incapable of
        /// being added with inline code.
        /// </summary>
        public void AddDefaultFunctions()
        {
        }


        public override Boolean Equals(Object obj)
        {
            return obj != null
                && obj.GetType() == typeof(Task)
                && Equals((Task)obj);
        }


        public Boolean Equals(Task theOtherTask)
        {
            // The versions are compared as strings, so "1.0" and "1.0.0" differ. Name, Uri,
            // IsVersioned and the encrypted data are not compared.
            var returnVal = this.TaskVersionString == theOtherTask.TaskVersionString
                && this.MinVersionString == theOtherTask.MinVersionString
                && this.HasManagedTaskProperties == theOtherTask.HasManagedTaskProperties
                && this.MetaGuid == theOtherTask.MetaGuid;

            if (returnVal)
            {
                returnVal = Variables.Count == theOtherTask.Variables.Count;
                // The counts are checked first, so the loop can take its bound from either list.
                for (var i = 0; i < theOtherTask.Variables.Count && returnVal; i++)
                {
                    returnVal = Variables[i].Equals(theOtherTask.Variables[i]);
                }
            }

            if (returnVal)
            {
                returnVal = Attachments.Count == theOtherTask.Attachments.Count;
                for (var i = 0; i < theOtherTask.Attachments.Count && returnVal; i++)
                {
                    returnVal = Attachments[i].Equals(theOtherTask.Attachments[i]);
                }
            }

            if (returnVal)
            {
                returnVal = Functions.Count == theOtherTask.Functions.Count;
                for (var i = 0; i < theOtherTask.Functions.Count && returnVal; i++)
                {
                    returnVal = Functions[i].Equals(theOtherTask.Functions[i]);
                }
            }

            // The HasManagedTaskProperties check above already makes both sides agree, so this
            // compares only when both tasks have properties.
            if (returnVal && HasManagedTaskProperties)
            {
                returnVal = ManagedTaskProperties.Equals(theOtherTask.ManagedTaskProperties);
            }

            return returnVal;
        }

        public override int GetHashCode()
        {
            // Uses the same scalar fields as the first step of Equals, so equal tasks always hash
            // alike.
            return HashCode.Combine(TaskVersionString, MinVersionString, HasManagedTaskProperties, MetaGuid);
        }
    }
}
