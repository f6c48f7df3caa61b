using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Data;

using Csla;

using MineRex;
using MineRex.ViewModels;

using BusinessPA.DAL;
using BusinessPA.BusObjects;

namespace ClientPA.ViewModels
{
    /// <summary>Applying an evaluation. The groups of the evaluation in which the logged-in user
    /// evaluates, with the evaluated he may score (a tree of ApplyEvalMemberVM), and the score panel
    /// (ParticipantEvaluationVM) of the chosen evaluated: one per evaluated, kept by its tree member while the window
    /// is open.</summary>
    public class ApplyEVALVM : MyCSLAViewModel<EVAL>
    {
        #region Members

        private User m_User;
        private AVFFRNTUseData[] m_Notes;

        private ListCollectionView m_EvalGroups;
        /// <summary>The roots of the tree: the groups, with the evaluated as children.</summary>
        public ListCollectionView EvalGroups
        {
            get { return this.m_EvalGroups; }
        }

        private EvalGroupData m_SelectedEvalGroupData;
        public EvalGroupData SelectedEvalGroupData
        {
            get { return this.m_SelectedEvalGroupData; }
            set
            {
                if (this.m_SelectedEvalGroupData != value)
                {
                    this.m_SelectedEvalGroupData = value;
                    this.OnPropertyChanged("SelectedEvalGroupData");
                }
            }
        }

        private ParticipationData m_SelectedParticipation;
        public ParticipationData SelectedParticipation
        {
            get { return this.m_SelectedParticipation; }
            set
            {
                if (this.m_SelectedParticipation != value)
                {
                    this.m_SelectedParticipation = value;
                    this.OnPropertyChanged("SelectedParticipation");
                    if (value != null)
                    {
                        this.ShowParticipantEvaluation(value);
                    }
                }
            }
        }

        private ParticipantEvaluationVM m_ParticipantEvaluation;
        /// <summary>The score panel shown; null when closed.</summary>
        public ParticipantEvaluationVM ParticipantEvaluation
        {
            get { return this.m_ParticipantEvaluation; }
            set
            {
                if (this.m_ParticipantEvaluation != value)
                {
                    this.m_ParticipantEvaluation = value;
                    this.OnPropertyChanged("ParticipantEvaluation");
                }
            }
        }

        #endregion

        #region Constructor(s)

        public ApplyEVALVM(EVAL eval)
        {
            this.Model = eval;
            // If the identity is not a MyIdentity, the `as` gives null and reading User throws.
            this.m_User = (ApplicationContext.User.Identity as MyIdentity).User;

            // One command returns the groups, their participations and the notes this user has
            // already given.
            cmdGetEvalGroupsDataForEvaluation data = cmdGetEvalGroupsDataForEvaluation.Execute(this.m_User.Id, eval.Id, eval.AllowSelfEvaluation);
            this.m_Notes = data.Notes;

            // Fatores do esquema menos os negados na avaliação e, em cada grupo, os negados no grupo.
            List<string> evalDenied = colDeniedAVF.GetcolDeniedAVF(eval.Id, false).Select(o => o.AVFId).ToList();
            AVFData[] avfs = eval.SchemaData.AVFs.Where(o => !evalDenied.Contains(o.Id)).ToArray();

            ObservableCollection<ApplyEvalMemberVM> groups = new ObservableCollection<ApplyEvalMemberVM>();
            foreach (EvalGroupData group in data.EvalGroups)
            {
                // Each group allows the factors allowed in the evaluation, minus those denied in
                // that group.
                group.AllowedAVFs = avfs.Where(o => !group.DeniedAVFs.Any(d => d.AVFId == o.Id)).ToArray();
                foreach (ParticipationData p in group.Participations)
                {
                    // Back-reference used later to find the group's allowed factors and the group
                    // Id of new notes.
                    p.EvalGroup = group;
                }
                groups.Add(new ApplyEvalMemberVM(this, group, null));
            }
            this.m_EvalGroups = new ListCollectionView(groups);
        }

        #endregion

        #region Methods

        /// <summary>Shows the score panel of the evaluated, made the first time he is chosen.</summary>
        private void ShowParticipantEvaluation(ParticipationData participation)
        {
            // The participation must be one of the evaluated in the tree, matched by reference, or
            // First throws.
            ApplyEvalMemberVM member = this.Evaluated().First(o => o.Model == participation);
            if (member.ParticipantEvaluation == null)
            {
                ParticipantEvaluationVM vm = new ParticipantEvaluationVM(this, this.GetAllowedAVFs(participation), participation.EvalGroup, participation);
                // Called before the panel is stored or shown, so what it keeps is the state as
                // built.
                vm.StoreOldAllowedAVFs();
                member.ParticipantEvaluation = vm;
            }
            // The cached panel is reused, so unsaved scores survive switching between evaluated.
            this.ParticipantEvaluation = member.ParticipantEvaluation;
        }

        private IEnumerable<ApplyEvalMemberVM> Evaluated()
        {
            // Groups with null Children contribute no evaluated.
            return this.m_EvalGroups.Cast<ApplyEvalMemberVM>().Where(o => o.Children != null).SelectMany(o => o.Children.Cast<ApplyEvalMemberVM>());
        }

        /// <summary>
        /// The factors of the evaluated's group, each phrase with one note in use per score option: the notes the user
        /// gave (selected) or new ones; the comment of a factor is that of its given note.
        /// </summary>
        private AVFData[] GetAllowedAVFs(ParticipationData participation)
        {
            EvalGroupData group = participation.EvalGroup;
            // Uses the user participant Id, falling back to the non-user one when it is null or
            // empty.
            string evaluatedId = string.IsNullOrEmpty(participation.UserParticipantId) ? participation.NonUserParticipantId : participation.UserParticipantId;
            AVFData[] avfs = group.AllowedAVFs.Select(o => o.Copy()).ToArray();
            foreach (AVFData avf in avfs)
            {
                foreach (AVFFRData avffr in avf.AVFFRS)
                {
                    // Notes follow their Order. When several given notes belong to one factor, the
                    // factor's comment is that of the last one met.
                    avffr.Notes = avffr.AVFFRNTS.OrderBy(nt => nt.Order).Select(nt =>
                    {
                        AVFFRNTUseData given = this.m_Notes.FirstOrDefault(o => o.ParticipationId == participation.Id && o.AVFFRNTId == nt.Id);
                        if (given != null)
                        {
                            avf.EvaluatorComment = given.EvaluatorComment;
                            return AVFFRNTUse.NewAVFFRNTUse(given);
                        }
                        return AVFFRNTUse.NewAVFFRNTUse(new AVFFRNTUseData
                        {
                            Id = Guid.NewGuid().ToString().Replace("-", ""),
                            EvalGroupId = group.Id,
                            ParticipationId = participation.Id,
                            AVFId = avf.Id,
                            AVFFRId = avffr.Id,
                            AVFFRNTId = nt.Id,
                            EvaluatorId = this.m_User.Id,
                            EvaluatorCode = this.m_User.CustomerCode,
                            EvaluatorName = this.m_User.Name,
                            EvaluatorComment = string.Empty,
                            EvaluatedId = evaluatedId,
                            EvaluatedCode = participation.CustomerCode,
                            EvaluatedName = participation.Name,
                            EvaluationDate = DateTime.Now,
                            NT = nt.NT,
                            Order = nt.Order
                        }, true);
                    }).ToList();
                }
            }
            return avfs;
        }

        /// <summary>Whether the window may close: asks when a score panel has changes not saved.</summary>
        public bool CanClose()
        {
            if (!this.Evaluated().Any(o => o.ParticipantEvaluation != null && o.ParticipantEvaluation.Model.IsDirty))
            {
                return true;
            }
            // Defaults to No, so closing and losing the changes needs an explicit Yes.
            return Util.MessageBox(
                "Há avaliações de participantes com alterações não salvas, que serão perdidas. Deseja fechar assim mesmo?",
                Util.App.Title, MessageBoxButton.YesNo,
                MessageBoxImage.Question, MessageBoxResult.No,
                MessageBoxOptions.None) == MessageBoxResult.Yes;
        }

        #endregion
    }
}
