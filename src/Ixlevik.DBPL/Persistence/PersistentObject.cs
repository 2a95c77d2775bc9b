/*
 * Base class for persisted entities, holding an id, a version, creation and update timestamps, a
 * deletion flag and creating and updating user ids. Every public property here is excluded from
 * XML serialization.
 */
using System;
using System.Xml.Serialization;
using System.ComponentModel;

namespace Ixlevik.DBPL.Persistence
{
	/// <summary>
	/// the persistente object class. Data class should inherit this class
	/// </summary>
	abstract public class PersistentObject 
	{
		/// <summary>
		/// invalid id for a persistent object
		/// </summary>
		public const int InvalidPersistentObjectId = -1;

		protected int version;
		protected int id;
		/// <summary>
		/// Both timestamps start at construction time. Both user ids start at
		/// InvalidPersistentObjectId until they are set.
		/// </summary>
		protected DateTime dateCreated = DateTime.Now;
		protected DateTime dateUpdated = DateTime.Now;
		protected bool isDeleted = false;
		protected int userCreatedId = InvalidPersistentObjectId;
		protected int userUpdatedId = InvalidPersistentObjectId;

		[XmlIgnore()]
		public int Id
		{
			get
			{
				return id;
			}
			set 
			{
				id = value;
			}
		}

		[XmlIgnore()]
		[Description("Created")]
		public DateTime DateCreated
		{
			get
			{
				return dateCreated;
			}
			set
			{
				dateCreated = value;
			}
		}

		[XmlIgnore()]
		[Description("Modified")]
		public DateTime DateUpdated
		{
			get
			{
				return dateUpdated;
			}
			set
			{
				dateUpdated = value;
			}
		}

		/// <summary>
		/// When logical deletion is on, ServiceManager's Delete methods set this to true, and its
		/// Load by id throws for objects that have it set.
		/// </summary>
		[XmlIgnore()]
		public bool IsDeleted
		{
			get
			{
				return isDeleted;
			}
			set
			{
				isDeleted = value;
			}
		}

		[XmlIgnore()]
		public int Version
		{
			get
			{
				return version;
			}
			set
			{
				version = value;
			}
		}
	}
}
