using System.Collections.Generic;

namespace MT2StartPicker
{
    /// <summary>
    /// The context in which a pick is kept.  "*" stands for any main class or sub class,
    /// including none at all.
    /// </summary>
    internal readonly struct Context
    {
        public const string Any = "*";
        public readonly string main, sub;
        public readonly int champion;

        public Context(string main, int champion, string sub)
        {
            // A null or empty id becomes Any, so a run without a sub class uses the same keys as a
            // "*" pick.
            this.main = string.IsNullOrEmpty(main) ? Any : main;
            this.champion = champion;
            this.sub = string.IsNullOrEmpty(sub) ? Any : sub;
        }

        /// <summary>
        /// Main "A", champion 1 and no sub class give "A:1|*".
        /// </summary>
        public string Key => $"{main}:{champion}|{sub}";
        public bool HasMain => main != Any;
        public bool HasSub => sub != Any;

        public string ScopeKey(Scope scope)
        {
            switch (scope)
            {
                case Scope.Main: return "main:" + main;
                case Scope.Sub: return "sub:" + sub;
                // The champion key ignores the sub class.
                case Scope.Champion: return $"champion:{main}:{champion}";
                default: return "both:" + main + "|" + sub;
            }
        }

        /// <summary>
        /// The lookup chain, narrowest first.  A single scope has just its own key.
        /// <para>
        /// "Both" tries the exact pair, then the main class with any sub class, any main class
        /// with the sub class, and finally any pair.
        /// </para>
        /// </summary>
        public IEnumerable<string> LookupKeys(Scope scope)
        {
            // A single scope has no fallback key.
            if (scope != Scope.Both) { yield return ScopeKey(scope); yield break; }
            yield return "both:" + main + "|" + sub;
            // When main or sub is already Any, some of these keys repeat. For main "A" with no
            // sub, the first two keys are the same.
            yield return "both:" + main + "|" + Any;
            yield return "both:" + Any + "|" + sub;
            yield return "both:" + Any + "|" + Any;
        }
    }
}
