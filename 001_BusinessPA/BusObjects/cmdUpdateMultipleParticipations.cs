/*
 * Writes a batch of participations in one DAL transaction and tells listeners about the outcome.
 * Execute copies the list into an array and runs DataPortal_Execute, which calls
 * Update_MultipleParticipations and commits. It then raises the static ParticipationsUpdated event
 * once with the items that were still new. For each returned item, it advances ConcurrencyId,
 * marks the item old and calls Participation.RaiseObjectUpdated. Subscribers are stored wrapped by
 * MakeWeak, and add and remove match wrappers by the original method and target.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MineRex;
using Csla;
using Csla.Data;
using Csla.Extensions;
using Csla.WeakEvents;
using MySql.Data.MySqlClient;
using System.Windows;
using BusinessPA.DAL;

namespace BusinessPA.BusObjects
{
    [Serializable()]
    public class cmdUpdateMultipleParticipations : CommandBase
    {
        #region Event Handlers

        /// <summary>
        /// Combined delegate of the wrapped handlers, shared across all instances because it is
        /// static; it is null when nobody is subscribed.
        /// </summary>
        private static EventHandler<System.EventArgs> ParticipationsUpdatedHandlers;

        public static event EventHandler<System.EventArgs> ParticipationsUpdated
        {
            add
            {
                // The lambda given to MakeWeak removes a wrapper from this static field, which
                // gives the wrapper a way to detach itself.
                EventHandler<System.EventArgs> weakHandler = value.MakeWeak<System.EventArgs>(eh => ParticipationsUpdatedHandlers -= eh);
                // For the first subscriber there is nothing to compare against, so the wrapper is
                // stored directly.
                if (ParticipationsUpdatedHandlers == null)
                {
                    ParticipationsUpdatedHandlers += weakHandler;
                    return;
                }
                Delegate[] oldHandlers = ParticipationsUpdatedHandlers.GetInvocationList();
                for (int i = 0; i < oldHandlers.Count(); i++)
                {
                    // Each stored delegate's Target is its weak wrapper. A subscriber whose method
                    // and target match an existing wrapper is ignored, so subscribing the same
                    // handler twice registers it once.
                    var handler = (IWeakEventHandler<System.EventArgs>)oldHandlers.ElementAt(i).Target;
                    if (handler.TargetHandler == value.Method & handler.OriginalTarget == value.Target)
                        return;
                }
                ParticipationsUpdatedHandlers += weakHandler;
            }
            remove
            {
                if (ParticipationsUpdatedHandlers == null)
                    return;
                // A null handler is ignored. Otherwise only the first matching wrapper is removed,
                // and it is the stored wrapper delegate that is removed, since value itself was
                // never added.
                if (value != null)
                {
                    Delegate[] oldHandlers = ParticipationsUpdatedHandlers.GetInvocationList();
                    for (int i = 0; i < oldHandlers.Count(); i++)
                    {
                        var handler = (EventHandler<System.EventArgs>)oldHandlers.ElementAt(i);
                        var targetHandler = (IWeakEventHandler<System.EventArgs>)handler.Target;
                        if (targetHandler.TargetHandler == value.Method & targetHandler.OriginalTarget == value.Target)
                        {
                            ParticipationsUpdatedHandlers -= handler;
                            return;
                        }
                    }
                }
            }
        }

        private static void RaiseParticipationsUpdated(List<Participation> newParticipations, System.EventArgs e)
        {
            // The list of new participations is passed as the sender argument, so handlers read it
            // by casting sender to List<Participation>.
            if (ParticipationsUpdatedHandlers != null)
                ParticipationsUpdatedHandlers.Invoke(newParticipations, e);
        }
        #endregion

        public cmdUpdateMultipleParticipations(List<Participation> participations)
        {
            // The list is stored as an array copy, and a null list throws here.
            this.Participations = participations.ToArray();
        }

        public Participation[] Participations { get; set; }

        public static Participation[] Execute(List<Participation> participations)
        {
            // An empty batch makes no DAL call and returns null, not an empty array.
            if (participations.Count == 0)
                return null;
            cmdUpdateMultipleParticipations result = new cmdUpdateMultipleParticipations(participations);
            result = DataPortal.Execute<cmdUpdateMultipleParticipations>(result);
            // verifying new created objects to raise the updated event
            List<Participation> newParts = new List<Participation>();
            // IsNew is read from the caller's list before the loop below calls MarkMeOld. For
            // example, a batch of three items with one new item raises ParticipationsUpdated once,
            // with a one-item list.
            foreach (Participation updatedPart in participations)
                if (updatedPart.IsNew == true)
                    newParts.Add(updatedPart);
            if (newParts.Count > 0)
                RaiseParticipationsUpdated(newParts, null);

            foreach (Participation atual in result.Participations)
            {
                // Each returned item's ConcurrencyId rises by one (for example, 2 to 3), and the
                // item is marked old before its update event is raised.
                atual.ConcurrencyId = atual.ConcurrencyId + 1;
                atual.MarkMeOld();
                Participation.RaiseObjectUpdated(atual, null);

            }
            return result.Participations;
        }

        protected override void DataPortal_Execute()
        {
            using (IDALPA DA = DALManager.GetDAL())
            {
                DA.Update_MultipleParticipations(Participations);
                DA.CommitTransaction();
            }
        }
    }
}
