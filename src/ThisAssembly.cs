/// <summary>
/// Holds build-time version constants: Git details of the built commit and version numbers taken
/// from its tag, all compile-time strings or booleans that code can read without reflection.
/// </summary>
internal class ThisAssembly
{
    public class Git
    {
        public const bool IsDirty = false;
        public const string IsDirtyString = "false";
        public const string Branch = "remotes/boltsource/release/rel2a";
        public const string Commit = "ffe01984";
        public const string Sha = "ffe019841cca0dd1d38bde3db653b461e7c2264b";
        public const string Commits = "68";
        public const string Tag = "v3.3.0-68-gffe01984";
        public const string BaseTag = "v3.3.0";

        public class BaseVersion
        {
            public const string Major = "3";
            public const string Minor = "3";
            public const string Patch = "0";
        }

        public class SemVer
        {
            public const string Major = "3";
            public const string Minor = "3";
            /// <summary>
            /// Patch here equals the Commits count past the base tag, while BaseVersion.Patch keeps
            /// the tag's own 0.
            /// </summary>
            public const string Patch = "68";
            public const string Label = "";
            public const string DashLabel = "";
            public const string Source = "Tag";
        }
    }
}
