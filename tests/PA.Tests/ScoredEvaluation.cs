using System;
using System.Collections.Generic;
using System.Linq;
using BusinessPA.BusObjects;
using BusinessPA.DAL;

namespace PA.Tests
{
    /// <summary>An evaluation with scores, made as the program makes one: the evaluation editor (a new evaluation of the
    /// schema), the groups editor (a group with participants), then the apply window (the logged-in evaluator scores).</summary>
    public static class ScoredEvaluation
    {
        /// <summary>The evaluation editor's new evaluation (MainViewModel.NewEvaluation, EVALEditorVM's save).</summary>
        public static EVAL NewEvaluation(SCHA scha)
        {
            SCHAData data = cmdGetFullSCHAForEVAL.Execute(scha.Id);
            EVAL eval = EVAL.NewEVAL();
            eval.Schema = SCHA.NewSCHA(data, false);
            eval.SchemaData = data;
            eval.SCHAId = scha.Id;
            eval.Title = Db.Unique("Avaliação ");
            eval.StartDate = eval.RefStartDate = DateTime.Today.AddDays(-30);
            eval.EndDate = eval.RefEndDate = DateTime.Today.AddDays(30);
            return eval.Save();
        }

        /// <summary>A group of the evaluation (EvalGroupVM's save) where the logged-in user is main evaluator of the
        /// evaluated users (dropped on the group, then marked as evaluator: cmdUpdateMultipleParticipations).</summary>
        public static EvalGroup NewGroup(EVAL eval, params User[] evaluated)
        {
            EvalGroup group = EvalGroup.NewEvalGroup(eval);
            group.ParentGroupId = string.Empty;
            group.Title = Db.Unique("Equipe ");
            group = group.Save();
            User evaluator = ((MyIdentity)Csla.ApplicationContext.User.Identity).User;
            var participations = new List<Participation>();
            foreach (User user in evaluated.Prepend(evaluator))
            {
                Participation p = Participation.NewParticipation(group.Id);
                p.UserParticipantId = user.Id;
                p.CustomerCode = user.CustomerCode;
                p.Name = user.Name;
                p.IsEvaluated = user != evaluator;
                p.IsEvaluator = user == evaluator;
                p.AllowAutoeval = user != evaluator && group.AllowAutoeval;
                participations.Add(p);
            }
            cmdUpdateMultipleParticipations.Execute(participations);
            return group;
        }

        /// <summary>The apply window (ApplyEVALVM, ParticipantEvaluationVM's save): the logged-in user gives the evaluated,
        /// in each factor's phrases, the level whose note the function picks for the factor's description.</summary>
        public static void Score(EVAL eval, User evaluated, Func<string, float> note)
        {
            User evaluator = ((MyIdentity)Csla.ApplicationContext.User.Identity).User;
            var data = cmdGetEvalGroupsDataForEvaluation.Execute(evaluator.Id, eval.Id, eval.AllowSelfEvaluation);
            foreach (EvalGroupData group in data.EvalGroups)
            {
                ParticipationData p = group.Participations.Single(o => o.UserParticipantId == evaluated.Id);
                UoWParticipantEvaluation uow = UoWParticipantEvaluation.NewUoWParticipantEvaluation(null);
                uow.Notes = colAVFFRNTUse.NewcolAVFFRNTUse();
                foreach (AVFData avf in eval.SchemaData.AVFs)
                    foreach (AVFFRData avffr in avf.AVFFRS)
                    {
                        AVFFRNTData nt = avffr.AVFFRNTS.Single(o => o.NT == note(avf.Description));
                        AVFFRNTUse use = AVFFRNTUse.NewAVFFRNTUse(new AVFFRNTUseData
                        {
                            Id = Guid.NewGuid().ToString("N"), EvalGroupId = group.Id, ParticipationId = p.Id,
                            AVFId = avf.Id, AVFFRId = avffr.Id, AVFFRNTId = nt.Id, NT = nt.NT, Order = nt.Order,
                            EvaluatorId = evaluator.Id, EvaluatorCode = evaluator.CustomerCode, EvaluatorName = evaluator.Name,
                            EvaluatorComment = string.Empty, EvaluatedId = evaluated.Id, EvaluatedCode = p.CustomerCode,
                            EvaluatedName = p.Name, EvaluationDate = DateTime.Now
                        }, true);
                        use.IsSelected = true;
                        uow.Notes.Add(use);
                    }
                uow.Save();
            }
        }
    }
}
