/*
 * KeyConvert pairs a delegate with a date flag. HashKeys holds a label set with optional date
 * bounds and a group string, and precomputes hashes for them.
 */
using System;

namespace Syvatec.Forms.Models
{
	public class KeyConvert {
		public bool IsDate { get; set; }
		public Delegate Convert { get; set; }
	}

	public class HashKeys
	{
		public int hash { get; set; }
		public DateTime? datetime { get; set; }
		public DateTime? datestart { get; set; }
		public string datetime_group { get; set; }

		public string[] label { get; set; }
		public int label_hash { get; set; }
		public HashKeys(DateTime? datetime,DateTime? datestart, string datetime_group, string[] label)
		{
			this.datetime = datetime;
			this.datestart = datestart;
			this.datetime_group = datetime_group;
			this.label = label;
			// The labels are comma-joined before hashing, so ["a","b"] and ["a,b"] get the same
			// label_hash. A null label array makes String.Join throw.
			this.label_hash = String.Join(",",label).GetHashCode();
			if (datetime_group != null)
				hash = (label_hash.ToString() + datetime_group).GetHashCode();
			else
				hash = label_hash;
		}
	}
}
