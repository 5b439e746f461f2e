/// <summary>
/// Holds source-control build details as compile-time constants in nested classes, read through the
/// type names without creating an instance; Git carries commit, branch and tag text, with the dirty
/// flag as both bool and string, and SemVer's Patch repeats the Commits count.
/// </summary>
class ThisAssembly {
	public class Git {
		public const bool IsDirty = false;
		public const string IsDirtyString = "false";
		public const string Branch = "release-5.0.0-sr8";
		public const string Commit = "d21728939";
		public const string Sha = "d2172893928d46cb8b022d048c613d591c9dd7f7";
		public const string Commits = "850";
		public const string Tag = "release-5.0.0-sr8";
		public const string BaseTag = "release-5.0.0-sr8";
		public class BaseVersion {
			public const string Major = "5";
			public const string Minor = "0";
			public const string Patch = "0";
		}
		public class SemVer {
			public const string Major = "5";
			public const string Minor = "0";
			public const string Patch = "850";
			public const string Label = "";
			public const string DashLabel = "";
			public const string Source = "File";
		}
	}
}
