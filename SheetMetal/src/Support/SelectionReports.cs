/*
 * Builds SelectionResult values that count selected and eligible objects and carry reasons for
 * skipped ones, which Summary turns into one line of text.
 */
using System.Collections.Generic;

namespace Support
{
    /// <summary>
    /// 多选工作流的统一结果描述。
    /// </summary>
    internal static class SelectionReports
    {
        internal sealed class SelectionResult
        {
            public int SelectedCount { get; set; }
            public int EligibleCount { get; set; } // 验证 / 筛选 / 应用通过的对象数
            /// <summary>
            /// Defaults to empty so Summary can read Count directly.
            /// </summary>
            public IReadOnlyList<string> SkipReasons { get; set; } = System.Array.Empty<string>();

            /// <summary>
            /// 分组输出文案：'N of M selected'，有跳过原因时附带原因。
            /// </summary>
            public string Summary
            {
                get
                {
                    // With no reasons the text is "3 of 5 selected"; otherwise the comma-joined
                    // reasons follow.
                    if (SkipReasons.Count == 0)
                        return $"{EligibleCount} of {SelectedCount} selected";

                    return $"{EligibleCount} of {SelectedCount} selected; rejected: {string.Join(", ", SkipReasons)}";
                }
            }
        }

        /// <summary>
        /// checkedCount only decides whether "nothing checked" is added and is not stored; (4, 0,
        /// 0) yields "0 of 4 selected; rejected: no eligible objects, nothing checked".
        /// </summary>
        public static SelectionResult CreateResultWithChecks(int selected, int eligible, int checkedCount)
        {
            var reasons = new List<string>();
            if (eligible == 0)
                reasons.Add("no eligible objects");
            if (checkedCount == 0)
                reasons.Add("nothing checked");

            return new SelectionResult
            {
                SelectedCount = selected,
                EligibleCount = eligible,
                SkipReasons = reasons
            };
        }

        /// <summary>
        /// A reason appears only when eligible is below selected: (5, 3) gives "3 of 5 selected;
        /// rejected: 2 rejected", while (5, 5) gives none.
        /// </summary>
        public static SelectionResult CreateResult(int selected, int eligible) =>
            new SelectionResult
            {
                SelectedCount = selected,
                EligibleCount = eligible,
                SkipReasons = eligible < selected ? new[] { $"{selected - eligible} rejected" } : System.Array.Empty<string>()
            };

        /// <summary>
        /// Same rule with corner wording: (6, 4) gives "4 of 6 selected; rejected: 2 without usable
        /// corners".
        /// </summary>
        public static SelectionResult CreateCornerResult(int selected, int eligible) =>
            new SelectionResult
            {
                SelectedCount = selected,
                EligibleCount = eligible,
                SkipReasons = eligible < selected ? new[] { $"{selected - eligible} without usable corners" } : System.Array.Empty<string>()
            };
    }
}
