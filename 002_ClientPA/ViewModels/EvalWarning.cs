/*
 * Pairs a participation record with a message, and walks a view of evaluation groups checking each
 * participation's AVF uses against the group's allowed AVFs. The warnings are handed back in a new
 * ListCollectionView.
 */
using BusinessPA.BusObjects;
using BusinessPA.DAL;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Data;
using System.Collections.ObjectModel;

namespace ClientPA.ViewModels
{
    public class EvalWarning
    {
        public EvalWarning(ParticipationData p, string message)
        {
            Object = p;
            Message = message;
        }

        public ParticipationData Object { get; set; }
        public string Message { get; set; }

        /// <summary>
        /// Run all validation for each group and return list of warnings, if any.
        /// </summary>
        public static ListCollectionView GetAllWarnings(ListCollectionView groups)
        {
            ObservableCollection<EvalWarning> warnings = new ObservableCollection<EvalWarning>();

            for (int ii= 0; ii < groups.Count; ii++) 
            {
                // Each item must be an ApplyEvalMemberVM whose Model is an EvalGroupData;
                // otherwise the as-cast yields null and the member access throws.
                EvalGroupData group = (groups.GetItemAt(ii) as ApplyEvalMemberVM).Model as EvalGroupData; 
                foreach (var p in group.Participations)
                {
                    // A null use list is treated as empty, so no allowed AVF finds a match.
                    var navfs = p.AVFFRNTUses ?? new List<AVFFRNTUse>();

                    // Left outer join: allowed A and B with one use of A yields A with its use and
                    // B with a default, so each allowed AVF appears at least once.
                    var behaviorAVFWarnings = from x in @group.AllowedAVFs
                                     join n in navfs on x.Id equals n.AVFId
                                        into navg
                                      from navf in navg.DefaultIfEmpty()
                                     select new { Description = x.Description, IsMissing = String.IsNullOrEmpty(navf.AVFId) };
                }
            }

            // The collection is wrapped in a fresh view for the caller to bind to.
            return new ListCollectionView(warnings);
        }   
    }
}
