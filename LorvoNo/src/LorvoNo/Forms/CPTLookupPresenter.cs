/*
 * Builds and searches a tree of CPT code ranges for a lookup form, then turns the user's chosen
 * codes into a reply message. Load fetches group rows over RPC and links them into a parent/child
 * tree held in RootGroups. It then pages through the codes for an effective date and files each
 * code under the leaf group whose CodeFrom–CodeTo range contains it. OnSearch reloads first when
 * the requested day differs from CodeDate, then walks the tree and collects into Matches every
 * node whose description contains all search terms. MakeResult produces a cancel, error or OK
 * message, in single- or multi-select form depending on the first form argument.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LorvoNo;
using PelraLix;

namespace LorvoNo.Forms
{
    internal class CPTLookupPresenter
    {
        internal CoreBase CoreImpl;
        /// <summary>
        /// Set by the constructor when the first form argument is exactly "M".
        /// </summary>
        internal bool IsMultiSelect;

        FormContext Ctx;
        ICPTLookupForm Form;

        /// <summary>
        /// Groups whose parent id is blank or not among the loaded rows. Rebuilt by each Load and
        /// emptied when Load fails.
        /// </summary>
        internal List<CptGroup> RootGroups = new List<CptGroup>();
        /// <summary>
        /// Cleared at the start of each search, then filled with every group or code whose FullDesc
        /// contains all search terms.
        /// </summary>
        internal HashSet<CptNodeBase> Matches = new HashSet<CptNodeBase>();

        /// <summary>
        /// Date part of the effective date the tree was last loaded for. MinValue means nothing
        /// valid is loaded, so the next OnSearch reloads.
        /// </summary>
        DateTime CodeDate = DateTime.MinValue;

        internal interface ICPTLookupForm : IFormBase
        {
            void Refresh(bool preserveSelection);
            TransactionCodeDefaults GetTransactionCodeDefaults();
        }

        internal abstract class CptNodeBase
        {
            /// <summary>
            /// These are exact type tests, so a subclass of CptCode or CptGroup would report false
            /// for both.
            /// </summary>
            internal bool IsCode { get { return GetType() == typeof(CptCode); } }
            internal bool IsGroup { get { return GetType() == typeof(CptGroup); } }

            /// <summary>
            /// The text that OnSearch matches search terms against.
            /// </summary>
            internal abstract string FullDesc { get; }
        }

        internal class CptCode : CptNodeBase
        {
            internal string Code;
            internal CptGroup Group;
            internal string BillDesc;
            internal string Desc;

            internal override string FullDesc { get { return Code + " " + Desc; } }
        }

        internal class CptGroup : CptNodeBase
        {
            /// <summary>
            /// CodeFrom and CodeTo are compared as strings, inclusive at both ends, when Load
            /// places codes into leaf groups.
            /// </summary>
            internal string CodeFrom;
            internal string CodeTo;
            internal CptGroup Parent;
            /// <summary>
            /// Null for a group with nothing under it. Non-leaf groups hold only CptGroup children.
            /// Load gives each leaf its CptCode children, so a leaf that received no codes stays
            /// null.
            /// </summary>
            internal CptNodeBase[] Children;
            internal string Desc;

            internal override string FullDesc { get { return CodeFrom + "-" + CodeTo + " " + Desc; } }
        }

        internal CPTLookupPresenter(ICPTLookupForm form, FormContext ctx)
        {
            this.Form = form;
            this.Ctx = ctx;
            // Any other first argument, or none, means single selection in MakeResult.
            this.IsMultiSelect = Ctx.Args.Length >= 1 && Ctx.Args[0] == "M";
            this.CoreImpl = LorvoNo.GetCoreImpl(this.Ctx.Server, this.Ctx.DbPath);
        }

        /// <summary>
        /// Binary search over a list ordered so that compareFunc is negative for items after the
        /// target and positive for items before it. Returns the index where compareFunc gives 0, or
        /// -1 when no item does, which includes an empty list.
        /// </summary>
        private int BinarySearch<T>(List<T> items, Func<T, int> compareFunc)
        {
            int lo = 0;
            int hi = items.Count - 1;

            while (lo <= hi)
            {
                int i = (lo + hi) / 2;
                int c = compareFunc(items[i]);
                if (c == 0)
                    return i;
                if (c < 0)
                    hi = i - 1;
                else
                    lo = i + 1;
            }

            return -1;
        }

        /// <summary>
        /// Rebuilds the whole tree for effDate in two RPC phases, groups then codes, with the
        /// form's UI disabled meanwhile. Any exception, whether from a non-OK reply or from a
        /// malformed or duplicate row, is shown as an error and leaves the tree empty. The
        /// partial-success message in eMsg is shown only after the optional refresh.
        /// </summary>
        internal void Load(DateTime effDate, bool refreshForm)
        {
            string eMsg = null;

            using (new DallaLia.Util.ScopeExit(() => Form.EnableUI(false), () => Form.EnableUI(true)))
            {
                try
                {
                    var req = FhMessage.MakeRequest("GET.CPT.GROUPS");
                    var resp = LorvoNo.SendReceiveRPC(Ctx.Server, req);

                    if (resp.Type != "OK")
                        throw new Exception("CPTLookupPresenter:Load failed - " + resp.ErrMessage);

                    // The first reply argument is a success flag. When it is false and only the
                    // flag came back (ArgCount 1), nothing was downloaded. When it is false but
                    // rows follow, they are still built and the message warns they may be stale.
                    // Loading continues in both cases.
                    if (!resp.GetArg(0, false))
                    {
                        if (resp.ArgCount == 1)
                            eMsg = "The server was unable to download CPT codes.  Please check the server log for more details.";
                        else
                            eMsg = "The server was unable to check for CPT code updates.  The codes displayed may not be current.  Please check the server log for more details.";
                    }

                    // Keyed by category id. A repeated id makes Add throw, which aborts the load
                    // through the catch below.
                    var groups = new Dictionary<string, GroupInfo>();

                    // Group rows start at argument 1. Each must have exactly five pipe-separated
                    // fields: category id, parent id, range start, range end and description.
                    for (int i = 1; i < resp.ArgCount; i++)
                    {
                        var fields = resp.GetArg<string>(i, null).Split('|');
                        if (fields.Length != 5)
                            throw new Exception("CPTLookupPresenter:Load - invalid CPT group row '" + resp.GetArg<string>(i, null) + "'");

                        var curr_cat_id = fields[0];
                        var par_cat_id = fields[1];
                        var code_from = fields[2];
                        var code_to = fields[3];
                        var desc = fields[4];

                        if (curr_cat_id == "")
                            continue; // ignore blank row

                        var group = new CptGroup { Desc = desc, CodeFrom = code_from, CodeTo = code_to };
                        groups.Add(curr_cat_id, new GroupInfo { Group = group, ParentCatId = par_cat_id });
                    }

                    RootGroups.Clear();

                    // Children are gathered per parent in lists and turned into arrays only after
                    // every row has been linked.
                    var group_children = new Dictionary<GroupInfo, List<CptNodeBase>>();

                    foreach (var kv in groups)
                    {
                        var curr_cat_id = kv.Key;
                        var group_info = kv.Value;

                        // A group whose parent id is blank or unknown becomes a root rather than
                        // being dropped.
                        if (group_info.ParentCatId == "" || !groups.ContainsKey(group_info.ParentCatId))
                        {
                            RootGroups.Add(group_info.Group);
                            continue;
                        }

                        var parent_info = groups[group_info.ParentCatId];
                        if (!group_children.ContainsKey(parent_info))
                            group_children.Add(parent_info, new List<CptNodeBase>());
                        group_children[parent_info].Add(group_info.Group);

                        group_info.Group.Parent = parent_info.Group;
                    }

                    foreach (var kv in group_children)
                        kv.Key.Group.Children = kv.Value.ToArray();

                    group_children.Clear();

                    var leafGroups = new List<CptGroup>();

                    // The lambda is declared null first so it can call itself. The cast to
                    // CptGroup holds only because this runs before any codes are attached, when
                    // every childless group is a leaf.
                    Action<CptGroup> addLeaves = null;
                    addLeaves = (CptGroup group) =>
                    {
                        if (group.Children == null)
                        {
                            leafGroups.Add(group);
                            return;
                        }

                        foreach (var child_group in group.Children)
                            addLeaves((CptGroup)child_group);
                    };

                    foreach (var root_group in RootGroups)
                        addLeaves(root_group);

                    // Sorting by range start lets BinarySearch find a code's leaf, assuming the
                    // leaf ranges do not overlap. The sort and the search both compare codes as
                    // text, so "0100" orders before "99".
                    leafGroups.Sort((CptGroup g1, CptGroup g2) =>
                    {
                        return g1.CodeFrom.CompareTo(g2.CodeFrom);
                    });

                    // now get the codes for each leaf group

                    var group_codes = new Dictionary<CptGroup, List<CptCode>>();

                    // Codes are fetched in pages of 2000 starting at offset 0. A page with fewer
                    // than 2000 rows ends the loop, so a total that is an exact multiple of 2000
                    // costs one extra request that returns no rows.
                    for (int offset = 0; ; offset += 2000)
                    {
                        req = FhMessage.MakeRequest("GET.CPT.CODES").PushArg(effDate).PushArg(offset).PushArg(2000);
                        resp = LorvoNo.SendReceiveRPC(Ctx.Server, req);

                        if (resp.Type != "OK")
                            throw new Exception("CPTLookupPresenter:Load failed - " + resp.ErrMessage);

                        for (int i = 0; i < resp.ArgCount; i++)
                        {
                            var fields = resp.GetArg<string>(i, null).Split('|');
                            // Each code row has three fields: code, description and billing
                            // description. A blank billing description falls back to the
                            // description.
                            if (fields.Length != 3)
                                throw new Exception("CPTLookupPresenter:Load - invalid CPT code row '" + resp.GetArg<string>(i, null) + "'");

                            var code = fields[0];
                            var desc = fields[1];
                            var bill_desc = fields[2];
                            if (bill_desc == "")
                                bill_desc = desc;

                            // The comparer returns 0 when CodeFrom <= code <= CodeTo, 1 past the
                            // range and -1 before it. Example: with leaves 10000–10999 and
                            // 11000–11999 and code "11042", i=0 gives 1 so lo=1, then i=1 gives 0.
                            // A code outside every leaf range gets -1 and is dropped.
                            var idx = BinarySearch(leafGroups, (CptGroup group) =>
                            {
                                return (string.Compare(code, group.CodeFrom) >= 0) ? (string.Compare(code, group.CodeTo) <= 0 ? 0 : 1) : -1;
                            });

                            if (idx != -1)
                            {
                                var group = leafGroups[idx];
                                if (!group_codes.ContainsKey(group))
                                    group_codes.Add(group, new List<CptCode>());

                                group_codes[group].Add(new CptCode { Code = code, Group = group, Desc = desc, BillDesc = bill_desc });
                            }
                        }

                        if (resp.ArgCount < 2000)
                            break;
                    }

                    // Only leaves that received codes get children.
                    foreach (var kv in group_codes)
                        kv.Key.Children = kv.Value.ToArray();

                    group_codes.Clear();

                    // Set only after both phases succeed, so later searches for the same day skip
                    // the reload.
                    CodeDate = effDate.Date;
                }
                catch (Exception ex)
                {
                    Form.ShowErrorDlg(ex.Message);
                    // After a failure the tree is emptied, so the form never shows a half-built
                    // hierarchy, and the next search reloads.
                    RootGroups.Clear();
                    CodeDate = DateTime.MinValue;
                }
            }

            // Refresh(false) does not keep the form's selection. It and the eMsg dialog run
            // outside the using block.
            if (refreshForm)
                Form.Refresh(false);

            if (eMsg != null)
                Form.ShowErrorDlg(eMsg);
        }

        /// <summary>
        /// Reloads the tree when effDate falls on a different day than CodeDate, then recomputes
        /// Matches and refreshes the form. A null or empty search text clears the matches without a
        /// message. A non-empty text with no hits shows a notice.
        /// </summary>
        internal void OnSearch(string searchText, DateTime effDate)
        {
            using (new DallaLia.Util.ScopeExit(() => Form.EnableUI(false), () => Form.EnableUI(true)))
            {
                try
                {
                    // Load catches its own errors, so a failed reload leaves RootGroups empty and
                    // the search below finds nothing.
                    if (CodeDate != effDate.Date)
                        Load(effDate, false);

                    Matches.Clear();

                    if (!string.IsNullOrEmpty(searchText))
                    {
                        // Terms are split on single spaces and every term must appear somewhere in
                        // FullDesc, compared case-insensitively in the current culture. Double
                        // spaces produce empty terms, which IndexOf finds at position 0, so they
                        // never block a match. Example: "27 knee" matches a node whose FullDesc
                        // contains both "27" and "knee".
                        var terms = searchText.Split(' ');

                        Action<CptNodeBase> searchNode = null;
                        searchNode = (CptNodeBase node) =>
                        {
                            bool isMatch = true;

                            foreach (var term in terms)
                            {
                                if (node.FullDesc.IndexOf(term, StringComparison.CurrentCultureIgnoreCase) == -1)
                                {
                                    isMatch = false;
                                    break;
                                }
                            }

                            if (isMatch)
                                Matches.Add(node);

                            // Recursion continues below a matched group, so a group and its
                            // matching descendants can all be in Matches.
                            if (node.IsGroup && (node as CptGroup).Children != null)
                            {
                                foreach (var child in (node as CptGroup).Children)
                                    searchNode(child);
                            }
                        };

                        foreach (var root in RootGroups)
                            searchNode(root);

                        if (Matches.Count == 0)
                            Form.ShowInfoDlg("No matches found.");
                    }

                    Form.Refresh(false);

                    return;
                }
                catch (Exception ex)
                {
                    Form.ShowErrorDlg(ex.Message);
                }
            }
        }

        /// <summary>
        /// Builds the lookup's reply from the selected codes. An empty selection yields a CANCEL
        /// error. Any exception while building yields an EXCEPTION error carrying its message
        /// instead of propagating. Selections is enumerated more than once: by Count, then by First
        /// or Select.
        /// </summary>
        internal FhMessage MakeResult(IEnumerable<CptCode> Selections)
        {
            FhMessage result;

            try
            {
                if (Selections.Count() == 0)
                {
                    result = FhMessage.MakeError(-1, "P", "CANCEL", "Canceled");
                }
                else if (IsMultiSelect)
                {
                    // Each selection becomes a TransactionCode with descriptions cut to CoreImpl's
                    // length limits. The list goes to ReturnCptRecords, whose result is the first
                    // reply argument, followed by the form's serialized defaults when it has any.
                    TransactionCode tranCode = new TransactionCode();
                    var billingData = CoreImpl.ReturnCptRecords(Selections.Select((cptCode) => {
                        tranCode.Code = cptCode.Code;
                        // Substring with Min truncates without throwing on short text. A
                        // 60-character BillDesc with a limit of 48 keeps its first 48 characters,
                        // while a 20-character one is kept whole.
                        tranCode.ShortDesc = cptCode.BillDesc.Substring(0, System.Math.Min(cptCode.BillDesc.Length, CoreImpl.MaxShortCPTDesc));
                        tranCode.LongDesc = cptCode.Desc.Substring(0, System.Math.Min(cptCode.Desc.Length, CoreImpl.MaxLongCPTDesc));
                        return tranCode;
                    }));
                    result = FhMessage.MakeResponse("OK", -1).PushArg(billingData);

                    var defaults = Form.GetTransactionCodeDefaults();
                    if (defaults != null)
                        foreach (var defaultsArg in defaults.Serialize())
                            result.PushArg(defaultsArg);
                }
                else
                {
                    // Only the first selection is used. The reply arguments are code, short
                    // description and long description, truncated as in the multi-select case.
                    var cptCode = Selections.First();

                    {
                        result = FhMessage.MakeResponse("OK", -1).PushArg(cptCode.Code).PushArg(cptCode.BillDesc.Substring(0, Math.Min(cptCode.BillDesc.Length, CoreImpl.MaxShortCPTDesc))).PushArg(cptCode.Desc.Substring(0, Math.Min(cptCode.Desc.Length, CoreImpl.MaxLongCPTDesc)));
                    }
                }
            }
            catch (Exception ex)
            {
                result = FhMessage.MakeError(-1, "P", "EXCEPTION", ex.Message);
                return result;
            }

            return result;
        }

        /// <summary>
        /// Pairs a group with its parent category id while Load links the tree. It has no Equals
        /// override, so as a dictionary key it is matched by reference.
        /// </summary>
        private class GroupInfo
        {
            internal string ParentCatId;
            internal CptGroup Group;
        }
    }
}
