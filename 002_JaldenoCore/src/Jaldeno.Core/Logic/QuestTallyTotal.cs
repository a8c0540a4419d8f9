/*
 * Accumulates quest ops from many calls into one merged list and converts op lists to and from a
 * compact text form. Add looks for an existing op with the same type, kind and IncludeUnscoped
 * flag, plus the same Param for single ops or the same Params set for set ops. A match has its
 * amount or per-key counts summed; anything else is stored as a copy. Encode writes ops as
 * semicolon-separated records of four bar-separated fields, and Decode reads that form back,
 * skipping malformed records.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Jaldeno.Core.Logic
{
    public class QuestTallyTotal
    {
        /// <summary>
        /// Merged ops; entries are copies of the inputs and are changed in place by later Add
        /// calls.
        /// </summary>
        private readonly List<QuestOp> _ops = new List<QuestOp>();

        /// <summary>
        /// Read-only view of the live list, so it reflects later Add calls.
        /// </summary>
        public IReadOnlyList<QuestOp> Ops => _ops;

        public void Add(IEnumerable<QuestOp> ops)
        {
            if (ops == null) return;
            foreach (var op in ops)
            {
                if (op == null || string.IsNullOrEmpty(op.Type)) continue;
                var existing = _ops.Find(o => o.Type == op.Type && o.Kind == op.Kind
                    && o.IncludeUnscoped == op.IncludeUnscoped
                    && (op.Kind != QuestOpKind.Single || (o.Param ?? "") == (op.Param ?? ""))
                    && (op.Kind != QuestOpKind.ForParams || SameSet(o.Params, op.Params)));
                if (existing == null)
                {
                    // Lists and dictionaries are copied, so later merging never modifies the
                    // caller's op and later changes by the caller never reach the total.
                    _ops.Add(new QuestOp
                    {
                        Type = op.Type, Kind = op.Kind, Amount = op.Amount, Param = op.Param,
                        IncludeUnscoped = op.IncludeUnscoped,
                        Params = op.Params != null ? new List<string>(op.Params) : null,
                        PerParam = op.PerParam != null ? new Dictionary<string, int>(op.PerParam) : null
                    });
                }
                else if (op.Kind == QuestOpKind.PerParam)
                {
                    // A per-param op without a dictionary adds nothing.
                    if (op.PerParam == null) continue;
                    if (existing.PerParam == null) existing.PerParam = new Dictionary<string, int>();
                    foreach (var kv in op.PerParam)
                    {
                        existing.PerParam.TryGetValue(kv.Key, out int cur);
                        existing.PerParam[kv.Key] = cur + kv.Value;
                    }
                }
                else
                {
                    // Single and ForParams matches simply add their amounts.
                    existing.Amount += op.Amount;
                }
            }
        }

        private static bool SameSet(List<string> a, List<string> b)
        {
            // Null counts as empty, and order is ignored, so ["a","b"] matches ["b","a"].
            int ca = a != null ? a.Count : 0, cb = b != null ? b.Count : 0;
            if (ca != cb) return false;
            for (int i = 0; i < ca; i++) if (!b.Contains(a[i])) return false;
            return true;
        }

        public string Encode()
        {
            return Encode(_ops);
        }

        /// <summary>
        /// Example output: "WIN_DUELS|N|2|;MOVE_DISTANCE|P|0|knight=3,rook=1". The second field is
        /// the kind letter: N for Single, S for ForParams, and P or Q for PerParam with
        /// IncludeUnscoped true or false.
        /// </summary>
        public static string Encode(IEnumerable<QuestOp> ops)
        {
            var sb = new StringBuilder();
            foreach (var op in ops)
            {
                if (sb.Length > 0) sb.Append(';');
                sb.Append(op.Type).Append('|');
                switch (op.Kind)
                {
                    case QuestOpKind.Single:
                        sb.Append('N').Append('|').Append(op.Amount).Append('|').Append(op.Param ?? "");
                        break;
                    case QuestOpKind.ForParams:
                        sb.Append('S').Append('|').Append(op.Amount).Append('|');
                        if (op.Params != null) sb.Append(string.Join(",", op.Params));
                        break;
                    default:
                        // PerParam records carry 0 in the amount field because their counts live
                        // in the key=value list. For N and S records the IncludeUnscoped flag is
                        // not written.
                        sb.Append(op.IncludeUnscoped ? 'P' : 'Q').Append('|').Append(0).Append('|');
                        if (op.PerParam != null)
                        {
                            bool first = true;
                            foreach (var kv in op.PerParam)
                            {
                                if (!first) sb.Append(',');
                                first = false;
                                sb.Append(kv.Key).Append('=').Append(kv.Value);
                            }
                        }
                        break;
                }
            }
            return sb.ToString();
        }

        public static List<QuestOp> Decode(string text)
        {
            var list = new List<QuestOp>();
            if (string.IsNullOrEmpty(text)) return list;
            foreach (string part in text.Split(';'))
            {
                string[] f = part.Split('|');
                // A record needs exactly four fields, a non-empty type and a one-letter kind, and
                // its amount must be a non-negative integer; anything else is skipped.
                if (f.Length != 4 || f[0].Length == 0 || f[1].Length != 1) continue;
                if (!int.TryParse(f[2], out int amount) || amount < 0) continue;
                // IncludeUnscoped is set only for P and Q records.
                var op = new QuestOp { Type = f[0] };
                switch (f[1][0])
                {
                    case 'N':
                        op.Kind = QuestOpKind.Single;
                        op.Amount = amount;
                        op.Param = f[3];
                        break;
                    case 'S':
                        op.Kind = QuestOpKind.ForParams;
                        op.Amount = amount;
                        // Empty names between commas are dropped.
                        op.Params = f[3].Length == 0 ? new List<string>() : new List<string>(Array.FindAll(f[3].Split(','), s => s.Length > 0));
                        break;
                    case 'P': case 'Q':
                        op.Kind = QuestOpKind.PerParam;
                        op.IncludeUnscoped = f[1][0] == 'P';
                        op.PerParam = new Dictionary<string, int>();
                        foreach (string kv in f[3].Split(','))
                        {
                            // Splits at the last '=', so a key may itself contain '='. Entries
                            // with an empty key or a non-positive or unparsable count are skipped,
                            // and repeated keys are summed.
                            int eq = kv.LastIndexOf('=');
                            if (eq <= 0 || !int.TryParse(kv.Substring(eq + 1), out int v) || v <= 0) continue;
                            string tpl = kv.Substring(0, eq);
                            op.PerParam.TryGetValue(tpl, out int cur);
                            op.PerParam[tpl] = cur + v;
                        }
                        // A per-param record left with no valid entries is dropped entirely.
                        if (op.PerParam.Count == 0) continue;
                        break;
                    default:
                        // Unknown kind letters skip the record.
                        continue;
                }
                list.Add(op);
            }
            return list;
        }
    }
}
