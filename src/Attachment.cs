/*
 * Holds a named block of bytes with its source, description and attach time, ready for
 * data-contract serialization and value comparison.
 */
using System;
using System.Collections;
using System.Runtime.Serialization;

namespace AutoMate.Tasks
{
	[DataContract]
	public class Attachment
	{
		public Attachment() : this(null) { }
		public Attachment(string uid)
		{
            // A null uid gets a fresh GUID in its default hyphenated text, wrapped in braces; an
            // empty string is kept as it is.
            Uid = uid != null ? uid : $@"{{{Guid.NewGuid()}}}";
			DateAttached = DateTime.UtcNow;
            Description = string.Empty;
        }

		[DataMember] public string Uid { get; private set; }
		[DataMember] public Uri SourceUri { get; set; }
		[DataMember] public string Name { get; set; }
		[DataMember] public string Description { get; set; }
		[DataMember] public DateTimeOffset DateAttached { get; set; }
		[DataMember] public byte[] Content { get; set; }
		public int ContentSize => Content != null ? Content.Length : 0;

		public override bool Equals(object obj)
		{
            // Only an exact Attachment matches, so a subclass instance is never equal, even when
            // it holds the same data.
            return obj != null && (obj.GetType() == typeof(Attachment) && Equals((Attachment)obj));
        }

		public bool Equals(Attachment theOtherAttachment)
		{
			var retVal = Name == theOtherAttachment.Name &&
						 Uid == theOtherAttachment.Uid &&
						 DateAttached == theOtherAttachment.DateAttached &&
						 Description == theOtherAttachment.Description &&
						 SourceUri?.OriginalString == theOtherAttachment.SourceUri?.OriginalString;

			if (retVal)
				retVal = StructuralComparisons.StructuralEqualityComparer.Equals(Content, theOtherAttachment.Content);

			return retVal;
		}

		public override int GetHashCode()
		{
			// Uses a subset of the fields that Equals checks, so equal attachments still share a
			// hash code.
			return HashCode.Combine(Name, Uid, Description);
		}
	}
}
