/*
 * Builds the rows of a notes report for one evaluation and keeps every intermediate and final
 * result on the NotesRPData object passed in. The constructor does all the work in a fixed order.
 * It filters AVFs by the denied lists and removes duplicate notes. It pairs each committed
 * evaluator's note with the evaluated person's own note to compute a discordance percentage. It
 * runs FEvaluator feedback funcs at participant, group and process level and writes their text
 * onto detail lines. It then flattens everything into Data.Lines, either for one evaluator or for
 * all. InitializationProc hands those lines and a header subreport to an Exhibitor, and
 * ExportLinesToXML writes the same lines to an XML file; both rely on the constructor having
 * completed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BusinessPA.BusObjects;
using BusinessPA.DAL;
using MineRex;
using Csla;
using Csla.Core;
using RepLib;
using System.Reflection;
using System.Drawing;
using System.Xml.Serialization;

namespace ClientPA.ViewModels
{
  [NeedsAuthorization("Relatório geral de notas em avaliação", EntityTypes.Report, PermissionTypes.Execute)]
  public class NotesReportCRVM: ICRReportDataVM, IBusinessObject
  {
    /// <summary>
    /// Shared state for the whole class: the constructor stores its results here (AllowedAVFs,
    /// DetailLines, Feedbacks, Lines) and the other two public methods read them back.
    /// </summary>
    private NotesRPData Data { get; set; }


    /// <summary>
    /// Each step below depends on the one before it: notes are filtered against AllowedAVFs,
    /// participations get their notes and evaluator types, detail lines are built from those notes,
    /// and feedback text is attached to detail lines before they are copied into Lines.
    /// </summary>
    public NotesReportCRVM(NotesRPData notesdata)
    {
      // An empty Notas array is rejected exactly like a null one, so nothing later has to handle a
      // report with no notes at all.
      if (notesdata == null || notesdata.Notas == null || notesdata.Notas.Length == 0)
        throw new InfoException("Não há dados para emissão deste relatório.");

      //carregar as imagens

      System.Drawing.Image img = System.Drawing.Image.FromStream(Assembly.GetExecutingAssembly().GetManifestResourceStream("ClientPA.Images.evalprincret.bmp"));
      // The three bitmaps are turned into byte arrays because EvaluatorIcon on each output line is
      // a byte array: evalPRincRet for CommitedEvaluator, evalauxRet for ThirdPartyEvaluator,
      // whiteRet for every other type.
      byte[] evalPRincRet = ImageUtilities.ImageToByteArray(img);

      img = System.Drawing.Image.FromStream(Assembly.GetExecutingAssembly().GetManifestResourceStream("ClientPA.Images.evalauxret.bmp"));
      byte[] evalauxRet = ImageUtilities.ImageToByteArray(img);

      img = System.Drawing.Image.FromStream(Assembly.GetExecutingAssembly().GetManifestResourceStream("ClientPA.Images.whiteret.bmp"));
      byte[] whiteRet = ImageUtilities.ImageToByteArray(img);

      this.Data = notesdata;

      // Only a registered application replaces the company name; otherwise the CompanyInfo.Company
      // value supplied with the data reaches the report header unchanged.
      if ((Util.App.Registration as BusinessPA.BusObjects.Registration).RegisteredApp)
        Data.CompanyInfo.Company = (Util.App.Registration as BusinessPA.BusObjects.Registration).RegistrationName;

      // Only stored here; InitializationProc copies the flag into the report header.
      Data.HasWarnings = WarningsReportVM.VerifyIfHasWarnings(Data.Eval.Id);

      this.ReportTitle = Data.Eval.Title;

      //preparar as avfs permitidas
      AVFData[] allavfs = this.Data.Eval.SchemaData.AVFs;

      // Allowed AVFs are the schema's AVFs minus any whose Id appears in DeniedAvfs, kept in
      // schema order; for example schema A, B, C with B denied gives A, C.
      List<AVFData> allowedavfs = new List<AVFData>();
      for (int i = 0; i < allavfs.Length; i++)
      {
        AVFData av = allavfs[i];
        bool allow = true;
        foreach (DeniedAVFData denied in this.Data.DeniedAvfs)
        {
          if (denied.AVFId == av.Id)
          {
            allow = false;
            break;
          }
        }

        if (allow)
          allowedavfs.Add(av);
      }

      // Every later join on AVFs uses this array, so a denied AVF never reaches a detail line or
      // an output line.
      this.Data.AllowedAVFs = allowedavfs.ToArray();

      //eliminar as notas com avf's que não foram definidas. Pode ocorrer se uma avf for eliminada
      var notasdistfilteredAVFs = from n in this.Data.Notas join av in this.Data.AllowedAVFs
                                  on n.AVFId equals av.Id
                                  select n;

      // The inner join drops notes whose AVF is not allowed. Grouping by note Id and taking the
      // first keeps one note per Id in first-seen order, so a repeated note Id yields a single
      // note.
      this.Data.Notas = (from n in notasdistfilteredAVFs
                         group n by n.Id into grp
                         select grp.First()).ToArray();
      //carrega detailLines

      foreach (var egd in this.Data.EvalgroupsData)
      {
        // A group's allowed AVFs are the globally allowed ones minus the group's own DeniedAVFs,
        // so a group can only narrow the global list, never widen it.
        var allowedavfsingroup = new List<AVFData>();
        for (int i = 0; i < this.Data.AllowedAVFs.Length; i++)
        {
          var av = this.Data.AllowedAVFs[i];
          bool allowingroup = true;

          foreach (var denied in egd.DeniedAVFs)
          {
            if (denied.AVFId == av.Id)
            {
              allowingroup = false;
              break;
            }
          }

          if (allowingroup)
            allowedavfsingroup.Add(av);
        }

        egd.AllowedAVFs = allowedavfsingroup.ToArray();

        // The back-reference to the group is set for every participation, including the ones
        // skipped just after.
        foreach (var p in egd.Participations)
        {
          p.EvalGroup = egd;

          // Participations that are not evaluated keep whatever AVFFRNTUseDatas they already had;
          // only evaluated ones get their note list rebuilt here.
          if (!p.IsEvaluated)
            continue;


          // The composite key restricts notes to this participation, this group and an AVF allowed
          // in this group; anonymous types compare field by field, so all three parts must match.
          var pnegdnotasevaluators = from n in Data.Notas
                                     join av in egd.AllowedAVFs on new { P = n.ParticipationId, EG = n.EvalGroupId, AVF = n.AVFId }
                                     equals new { P = p.Id, EG = egd.Id, AVF = av.Id }
                                     select n;

          //elimina as notas duplicadas. Há 2 formas de isto ocorrer:
          // 1) quando uma pn aparece em mais do que uma hg no mesmo grupo, sendo que para cada uma delas está ativado o flag de isEvaluated
          // 2) quando uma pn aparece em mais do que uma hg no mesmo grupo, sendo que apenas em uma delas está ativado o isEvaluated
          // Isto pode ocorrer por causa da encriptação do profObjId (que é static na aplicação). na configuração de um processo, a encriptação ocorre no 
          //segundo utilizador mapeado. Corrige-se encryptando para toda a instalação a mesma chave até à versão 7.1
          pnegdnotasevaluators = pnegdnotasevaluators.ToList();

          // Grouping by note Id and keeping the first leaves one note per Id, which removes the
          // duplicates described above before the notes are stored on the participation.
          p.AVFFRNTUseDatas = (from n in pnegdnotasevaluators
                               group n by n.Id into grp
                               select grp.First()).ToList();


          //marca as notas como sendo externas
          (from cn in p.AVFFRNTUseDatas
           join ep in egd.Participations on new { Id = cn.EvaluatorId, Flag = true } equals new { Id = ep.UserParticipantId, Flag = ep.IsEvaluated }
           select cn).ToList().ForEach(n =>
           {
             // The anonymous key pairs a constant true with ep.IsEvaluated, so a note matches only
             // when its evaluator is a user participant of this group who is also evaluated there.
             n.EvaluatorType = (int)AVFFRNTUseData.EvaluatorTypes.OwnerEvaluated;
             return;
           });


          //marca as notas como sendo externas auxiliares
          (from cn in p.AVFFRNTUseDatas
           join ep in egd.Participations on new { Id = cn.EvaluatorId, Flag = true } equals new { Id = ep.UserParticipantId, Flag = ep.IsAuxiliaryEvaluator }
           select cn).ToList().ForEach(n =>
           {
             // Runs after the OwnerEvaluated pass, so a note whose evaluator is both evaluated and
             // an auxiliary evaluator ends up as ThirdPartyEvaluator. Notes matched by neither
             // pass keep their existing type.
             n.EvaluatorType = (int)AVFFRNTUseData.EvaluatorTypes.ThirdPartyEvaluator;
             return;
           });


        }

      }

      //agrupa por avaliado e avaliador
      var dupsEvaluatorsevafs = from n in this.Data.EvalgroupsData.SelectMany(o => o.Participations).SelectMany(p => p.AVFFRNTUseDatas)
                                where n.EvaluatorId != n.EvaluatedId && n.EvaluatorType == (int)AVFFRNTUseData.EvaluatorTypes.CommitedEvaluator
                                select n;

      // The set above holds notes given to another person by a CommitedEvaluator; this set holds
      // self-evaluation notes, where evaluator and evaluated are the same Id.
      var dupsEvaluateds = from n in this.Data.EvalgroupsData.SelectMany(o => o.Participations).SelectMany(p => p.AVFFRNTUseDatas)
                           where n.EvaluatorId == n.EvaluatedId
                           select n;

      // GroupJoin with DefaultIfEmpty is a left join: each committed note is paired with the self
      // note for the same group, evaluated person and AVF, or with null when there is none;
      // several matching self notes give one line each. The inner joins that follow drop notes
      // whose group or AVF is unknown. Example: evaluator 4, self 5 gives PercentDiscCR 20.
      IEnumerable<DiscRPLineDataCR> dumpdlns = from nteval in dupsEvaluatorsevafs
                                               .GroupJoin(dupsEvaluateds, x => new { x.EvalGroupId, x.EvaluatedId, x.AVFId }, y => new { y.EvalGroupId, EvaluatedId = y.EvaluatorId, y.AVFId },
                                               (x, ds) => new { x, ds })
                                               .SelectMany(a => a.ds.DefaultIfEmpty(), (a, d) => new { NTUseEvaluator = a.x, EvaluatedNT = d == null ? null : d.NT })
                                               join g in this.Data.EvalgroupsData on nteval.NTUseEvaluator.EvalGroupId equals g.Id
                                               join av in this.Data.AllowedAVFs on nteval.NTUseEvaluator.AVFId equals av.Id
                                               select new DiscRPLineDataCR
                                               {
                                                 // The CR fields keep null; the Num fields turn a
                                                 // missing note into 0, and PercentDiscNum is 0
                                                 // whenever either note is missing.
                                                 EvalId = this.Data.Eval.Id,
                                                 GroupId = g.Id,
                                                 GroupName = g.Title,
                                                 AVFId = av.Id,
                                                 AVFDescription = av.Description,
                                                 EvaluatorNTCR = nteval.NTUseEvaluator.NT,
                                                 EvaluatorNTNum = nteval.NTUseEvaluator.NT == null ? 0 : (double)nteval.NTUseEvaluator.NT,
                                                 EvaluatorId = nteval.NTUseEvaluator.EvaluatorId,
                                                 EvaluatorCode = nteval.NTUseEvaluator.EvaluatorCode,
                                                 Evaluator = nteval.NTUseEvaluator.EvaluatorName,
                                                 PercentDiscCR = CalcPercentDiscordance(nteval.NTUseEvaluator.NT, nteval.EvaluatedNT),
                                                 PercentDiscNum = nteval.NTUseEvaluator.NT == null || nteval.EvaluatedNT == null ? 0 : (double)CalcPercentDiscordance(nteval.NTUseEvaluator.NT, nteval.EvaluatedNT),
                                                 EvaluatedNTCR = nteval.EvaluatedNT,
                                                 EvaluatedNTNum = nteval.EvaluatedNT == null ? 0 : (double)nteval.EvaluatedNT,
                                                 EvaluatedId = nteval.NTUseEvaluator.EvaluatedId,
                                                 EvaluatedCode = nteval.NTUseEvaluator.EvaluatedCode,
                                                 Evaluated = nteval.NTUseEvaluator.EvaluatedName,
                                                 EvaluationDate = nteval.NTUseEvaluator.EvaluationDate,
                                                 EvaluatorComment = nteval.NTUseEvaluator.EvaluatorComment,
                                                 EvaluatorType = nteval.NTUseEvaluator.EvaluatorType
                                               };

      // Materializing is required: the loops below write feedback text onto these line objects,
      // and re-enumerating a deferred query would create new objects and lose that text.
      this.Data.DetailLines = dumpdlns.ToArray();


      // The funcs are run in three batches below: participant level with CurGroup and CurEvaluated
      // both set, group level with CurEvaluated null, and process level with both null.
      var evaluator = new FEvaluator();
      evaluator = evaluator.BuildFEvaluator(Data);



      //carrega os feedbacks para cada evaluated - um por grupo

      evaluator.CurEvaluated = null;
      // Shared across all groups, but reset before each participant's discordance text is built.
      string lastavfdescr = string.Empty;
      foreach (var egd in this.Data.EvalgroupsData)
      {
        // Receives the group-level feedback text. It ends up as the first internal detail line of
        // the last evaluated user participant that has lines in this group, or stays null and is
        // filled by the fallback after the loop.
        RepLib.DiscRPLineDataCR ret = null;
        //fbs do grupo
        evaluator.CurGroup = egd;


        //fbs dos avaliados
        foreach (var p in egd.Participations)
        {
          // Only evaluated participations get feedback lines.
          if (!p.IsEvaluated)
            continue;

          RepLib.DiscRPLineDataCR ln = null;


          // Each func whose Invoke returns true adds its Feedback, trimmed, with a null or blank
          // value stored as an empty string; the evaluated Id prefers the user participant Id and
          // falls back to the non-user one.
          var tmpfbs = new List<DiscRPFBLine>();

          evaluator.CurEvaluated = p;
          foreach (var func in evaluator.EvaluatedFuncs)
          {
            if (func.Invoke())
            {
              tmpfbs.Add(new DiscRPFBLine()
              {
                AVFName = "",
                EvalId = Data.Eval.Id,
                EvalGroupId = egd.Id,
                ParticipationId = p.Id,
                EvaluatedId = p.UserParticipantId.IsNullOrBlank() ? p.NonUserParticipantId : p.UserParticipantId,
                FB = func.Feedback.IsNullOrBlank() ? "" : func.Feedback.Trim()
              });
            }
          }

          // Stored on the participation even when no detail line exists to carry the text.
          p.Feedbacks = tmpfbs.ToArray();

          //imprimir os feedbacks na linha relativa a todos os avaliadores
          ln = Data.DetailLines.FirstOrDefault(dl => dl.GroupId == egd.Id && dl.EvaluatedId == (p.UserParticipantId.IsNullOrBlank() ? p.NonUserParticipantId : p.UserParticipantId));
          // The text goes only onto the first detail line of this group for this evaluated person;
          // other lines for the same person leave Feedbacks unset.
          if (ln != null)
          {
            var tmpsb = new StringBuilder();
            for (int i = 0; i < p.Feedbacks.Length; i++)
            {
              var fb = p.Feedbacks[i];
              // Each feedback is preceded by an empty line, so feedbacks "A" and "B" produce
              // newline, A, newline, newline, B, newline.
              tmpsb.AppendLine("");
              tmpsb.AppendLine(fb.FB);
            }

            // AppendLine always adds a newline, so the builder is non-empty exactly when there was
            // at least one feedback, even if its text was empty.
            if (tmpsb.Length > 0)
            {
              ln.Feedbacks = tmpsb.ToString();
              ln.FeedbacksCount = 1;//para distinguir caso não tenha fbs(nulo) de string vazio
            }
          }

          //fbs dos pn internos avaliados para um pn avaliador
          if (!p.UserParticipantId.IsNullOrBlank())
          {
            // Discordance feedback applies only to user participants; these are the detail lines
            // in this group where this person is the evaluated one.
            var pevaluatorinternalds = Data.DetailLines.Where(ppl => ppl.EvaluatedId == p.UserParticipantId && ppl.GroupId == egd.Id).ToList();

            var tmpdiscfbs = new List<DiscRPFBLine>();
            //lista com todas as discordâncias
            //colunas a mandar: EvalGroupId, ParticipationId (pn avaliado), FB

            //enumerar os fbs e as avfs
            foreach (var dis in Data.Eval.SchemaData.DISCAVFs)
            {
              //verificar se deu nt ao ppl gp
              ln = pevaluatorinternalds.Where(o => o.EvaluatedNTCR != null && o.AVFId == dis.AVF.Id).FirstOrDefault();

              // A line is picked only if it has a self note for this AVF, since the comparison
              // needs the evaluated person's own note.
              if (ln != null)
              {
                // Casting to float? makes Average skip null evaluator notes and return null when
                // every note is null, which the next check catches.
                var grpavf = pevaluatorinternalds.Where(o => o.AVFId == dis.AVF.Id).Average(o => (float?)o.EvaluatorNTCR);

                if (grpavf != null)
                {
                  //a percenatgem de discordância tem de ser sempre calculada sempre com respeito ao maior valor
                  var perc = CalcPercentDiscordance(new float?((float)grpavf), new float?((float)ln.EvaluatedNTCR));

                  // The percentage is never negative here for positive notes, so the sign is added
                  // next. Example: average 4 and self 5 give 20 and stay +20; average 5 and self 4
                  // give -20.
                  if (perc != null)
                  {
                    // A negative value means the evaluators' average is above the self note; a
                    // positive or zero value means the self note is at least as high.
                    if ((float)grpavf > (float)ln.EvaluatedNTCR)
                      perc = -1 * perc;

                    var percabs = Math.Abs((float)perc);

                    // Both bounds are inclusive and compared with the absolute value. Equal notes
                    // give 0, which counts as AutoevalGreaterThanEval when MinPerc is 0.
                    if (dis.MinPerc <= percabs && dis.MaxPerc >= percabs)
                    {
                      if (dis.DiscDir == SentidoDeDiscordancia.AutoevalGreaterThanEval && perc >= 0)
                      {
                        // Same shape as the line in the opposite branch; only the DISCAVF entry
                        // whose direction matches the sign of perc contributes.
                        var fb = new DiscRPFBLine
                        {
                          AVFName = ln.AVFDescription,
                          EvalGroupId = egd.Id,
                          ParticipationId = p.Id,
                          FB = dis.FB.IsNullOrBlank() ? "" : dis.FB.Trim(),
                          EvaluatedId = p.UserParticipantId
                        };

                        tmpdiscfbs.Add(fb);
                      }
                      else
                        if (dis.DiscDir == SentidoDeDiscordancia.EvalGreaterThanAutoeval && perc < 0)
                        {
                          var fb = new DiscRPFBLine
                          {
                            AVFName = ln.AVFDescription,
                            EvalGroupId = egd.Id,
                            ParticipationId = p.Id,
                            FB = dis.FB.IsNullOrBlank() ? "" : dis.FB.Trim(),
                            EvaluatedId = p.UserParticipantId
                          };

                          tmpdiscfbs.Add(fb);
                        }
                    }
                  }
                }
              }
            }


            // ToList never returns null, so in practice only the Count test matters; a participant
            // without internal lines gets no DiscFeedbacks at all.
            if (pevaluatorinternalds != null && pevaluatorinternalds.Count > 0)
            {
              // The first internal line carries the discordance text and also becomes the target
              // for the group-level text.
              ln = pevaluatorinternalds[0];
              ret = ln;
              // Sorting by AVFName keeps each AVF's feedbacks together, so its heading is printed
              // once. Example: two feedbacks for AVF "Rigor" give empty line, RIGOR, empty line,
              // first text, empty line, second text.
              p.DiscFeedbacks = tmpdiscfbs.OrderBy(dfb => dfb.AVFName).ToArray();

              // Starting from the empty string means an AVF with an empty description gets no
              // heading line.
              lastavfdescr = string.Empty;
              var prilnsb = new StringBuilder();

              for (int i = 0; i < p.DiscFeedbacks.Length; i++)
              {
                var fb = p.DiscFeedbacks[i];
                prilnsb.AppendLine("");
                if (fb.AVFName != lastavfdescr)
                {
                  lastavfdescr = fb.AVFName;
                  prilnsb.AppendLine(lastavfdescr.ToUpper());
                  prilnsb.AppendLine("");
                  prilnsb.AppendLine(fb.FB);
                }
                else
                  prilnsb.AppendLine(fb.FB);
              }

              // Empty only when no DISCAVF rule matched for this participant.
              if (prilnsb.Length > 0)
              {
                ln.DiscFeedbacks = prilnsb.ToString();
                ln.DiscFeedbacksCount = 1;
              }
            }
          }
        }

        // Group-level funcs run after every participant of the group, once per group.
        var fbs = new List<DiscRPFBLine>();

        // fbs do grupo para todos os pns
        evaluator.CurEvaluated = null;
        foreach (var func in evaluator.GroupFuncs)
        {
          if (func.Invoke())
          {
            var gfb = new DiscRPFBLine();
            gfb.EvalId = Data.Eval.Id;
            gfb.EvalGroupId = egd.Id;
            gfb.FB = func.Feedback.IsNullOrBlank() ? "" : func.Feedback.Trim();
            fbs.Add(gfb);
          }
        }

        // Unlike participant feedback, these lines have no ParticipationId or EvaluatedId.
        egd.Feedbacks = fbs.ToArray();

        // Fallback when no participant in this group supplied a line: the group's first detail
        // line, if any.
        if (ret == null)
          ret = Data.DetailLines.FirstOrDefault(ld => ld.GroupId == egd.Id);

        if (ret != null)
        {
          var tmpsb = new StringBuilder();
          for (int i = 0; i < egd.Feedbacks.Length; i++)
          {
            var fb = egd.Feedbacks[i];
            tmpsb.AppendLine("");
            tmpsb.AppendLine(fb.FB);
          }

          if (tmpsb.Length > 0)
          {
            ret.FeedbacksGP = tmpsb.ToString();
            ret.FeedbacksGPCount = 1;//para distinguir caso não tenha fbs(nulo) de string vazio
          }
        }

      }

      //fbs do processo
      evaluator.CurEvaluated = null;
      // Process-level funcs run once, after every group.
      evaluator.CurGroup = null;
      var allfbs = new List<DiscRPFBLine>();
      foreach (var func in evaluator.EvalFuncs)
      {
        if (func.Invoke())
        {
          var fb = new DiscRPFBLine();
          fb.EvalId = Data.Eval.Id;
          fb.FB = func.Feedback.IsNullOrBlank() ? "" : func.Feedback.Trim();
          allfbs.Add(fb);
        }
      }

      Data.Feedbacks = allfbs.ToArray();

      // Process-level text is written only onto the first detail line of the whole report; with no
      // detail lines it is kept only in Data.Feedbacks.
      if (Data.Feedbacks.Length > 0)
      {
        var ret = Data.DetailLines.FirstOrDefault();
        if (ret != null)
        {
          var tmpsb = new StringBuilder();
          for (int i = 0; i < Data.Feedbacks.Length; i++)
          {
            var fb = Data.Feedbacks[i];
            tmpsb.AppendLine("");
            tmpsb.AppendLine(fb.FB);
          }

          if (tmpsb.Length > 0)
          {
            ret.FeedbacksOrg = tmpsb.ToString();
            ret.FeedbacksOrgCount = 1;//para distinguir caso não tenha fbs(nulo) de string vazio
          }

        }
      }



      // With a UserId only that evaluator's rows are kept; without one every row is included. In
      // both branches the detail lines come first and the other notes are appended after them.
      if (!this.Data.UserId.IsNullOrBlank())
      {
        //avaliados do avaliador
        this.Data.Lines = (from x in Data.DetailLines
                           where x.EvaluatorId == Data.UserId
                           select new NoteLineData()
                           {
                             EvalId = Data.Eval.Id,
                             AVFId = x.AVFId,
                             AVFName = x.AVFDescription,
                             Comment = x.EvaluatorComment,
                             Date = x.EvaluationDate,
                             EvalGroup = x.GroupName,
                             EvalGroupId = x.GroupId,
                             Evaluated = x.Evaluated,
                             EvaluatedCode = x.EvaluatedCode,
                             EvaluatedId = x.EvaluatedId,
                             Evaluator = x.Evaluator,
                             EvaluatorCode = x.EvaluatorCode,
                             EvaluatorId = x.EvaluatorId,
                             Note = x.EvaluatorNTCR == null ? 0 : (float)x.EvaluatorNTCR,
                             EvaluatorType = x.EvaluatorType,
                             DiscFeedbacks = x.DiscFeedbacks,
                             DiscFeedbacksCount = x.DiscFeedbacksCount,
                             Feedbacks = x.Feedbacks,
                             FeedbacksCount = x.FeedbacksCount,
                             FeedbacksGP = x.FeedbacksGP,
                             FeedbacksGPCount = x.FeedbacksGPCount,
                             FeedbacksOrg = x.FeedbacksOrg,
                             FeedbacksOrgCount = x.FeedbacksOrgCount,
                             EvaluatorIcon = x.EvaluatorType == (int)AVFFRNTUseData.EvaluatorTypes.CommitedEvaluator ? evalPRincRet : x.EvaluatorType == (int)AVFFRNTUseData.EvaluatorTypes.ThirdPartyEvaluator ? evalauxRet : whiteRet

                           }).ToList();


        // Appends this user's notes whose type is not CommitedEvaluator, taken directly from the
        // participations. They are joined with group titles and the globally allowed AVFs, and
        // carry no feedback text.
        this.Data.Lines.AddRange((from l in (from v in this.Data.EvalgroupsData.SelectMany(o => o.Participations).SelectMany(p => p.AVFFRNTUseDatas)
                                             where v.EvaluatorType != (int)AVFFRNTUseData.EvaluatorTypes.CommitedEvaluator && v.EvaluatorId == Data.UserId
                                             join g2 in this.Data.EvalgroupsData on v.EvalGroupId equals g2.Id
                                             select new { UN = v, EvalGroup = g2.Title })
                                  join a in this.Data.AllowedAVFs on l.UN.AVFId equals a.Id
                                  select new { UN = l, AVFName = a.Description }
                    into v
                                  select new NoteLineData()
                                  {
                                    EvalId = Data.Eval.Id,
                                    AVFId = v.UN.UN.AVFId,
                                    AVFName = v.AVFName,
                                    Comment = v.UN.UN.EvaluatorComment,
                                    Date = v.UN.UN.EvaluationDate,
                                    EvalGroupId = v.UN.UN.EvalGroupId,
                                    EvalGroup = v.UN.EvalGroup,
                                    Evaluated = v.UN.UN.EvaluatedName,
                                    EvaluatedCode = v.UN.UN.EvaluatedCode,
                                    EvaluatedId = v.UN.UN.EvaluatedId,
                                    Evaluator = v.UN.UN.EvaluatorName,
                                    EvaluatorCode = v.UN.UN.EvaluatorCode,
                                    EvaluatorId = v.UN.UN.EvaluatorId,
                                    Note = v.UN.UN.NT == null ? 0 : (float)v.UN.UN.NT,
                                    EvaluatorType = v.UN.UN.EvaluatorType,
                                    EvaluatorIcon = v.UN.UN.EvaluatorType == (int)AVFFRNTUseData.EvaluatorTypes.CommitedEvaluator ? evalPRincRet : v.UN.UN.EvaluatorType == (int)AVFFRNTUseData.EvaluatorTypes.ThirdPartyEvaluator ? evalauxRet : whiteRet
                                  }).ToList());

      }
      else
      {
        // Same mapping as the filtered branch, applied to every detail line.
        this.Data.Lines = (from x in this.Data.DetailLines
                           select new NoteLineData()
                           {
                             EvalId = Data.Eval.Id,
                             AVFId = x.AVFId,
                             AVFName = x.AVFDescription,
                             Comment = x.EvaluatorComment,
                             Date = x.EvaluationDate,
                             EvalGroup = x.GroupName,
                             EvalGroupId = x.GroupId,
                             Evaluated = x.Evaluated,
                             EvaluatedCode = x.EvaluatedCode,
                             EvaluatedId = x.EvaluatedId,
                             Evaluator = x.Evaluator,
                             EvaluatorCode = x.EvaluatorCode,
                             EvaluatorId = x.EvaluatorId,
                             Note = x.EvaluatorNTCR == null ? 0 : (float)x.EvaluatorNTCR,
                             EvaluatorType = x.EvaluatorType,
                             DiscFeedbacks = x.DiscFeedbacks,
                             DiscFeedbacksCount = x.DiscFeedbacksCount,
                             Feedbacks = x.Feedbacks,
                             FeedbacksCount = x.FeedbacksCount,
                             FeedbacksGP = x.FeedbacksGP,
                             FeedbacksGPCount = x.FeedbacksGPCount,
                             FeedbacksOrg = x.FeedbacksOrg,
                             FeedbacksOrgCount = x.FeedbacksOrgCount,
                             EvaluatorIcon = x.EvaluatorType == (int)AVFFRNTUseData.EvaluatorTypes.CommitedEvaluator ? evalPRincRet : x.EvaluatorType == (int)AVFFRNTUseData.EvaluatorTypes.ThirdPartyEvaluator ? evalauxRet : whiteRet

                           }).ToList();


        // Same as the filtered append but for every evaluator; the joins drop notes whose group or
        // AVF is unknown.
        this.Data.Lines.AddRange((from l in (from v in this.Data.EvalgroupsData.SelectMany(o => o.Participations).SelectMany(p => p.AVFFRNTUseDatas)
                                             where v.EvaluatorType != (int)AVFFRNTUseData.EvaluatorTypes.CommitedEvaluator//só os de fora
                                             join g2 in this.Data.EvalgroupsData on v.EvalGroupId equals g2.Id
                                             select new { UN = v, EvalGroup = g2.Title })
                                  join a in this.Data.AllowedAVFs on l.UN.AVFId equals a.Id
                                  select new { UN = l, AVFName = a.Description }
                    into v
                                  select new NoteLineData()
                                  {
                                    EvalId = Data.Eval.Id,
                                    AVFId = v.UN.UN.AVFId,
                                    AVFName = v.AVFName,
                                    Comment = v.UN.UN.EvaluatorComment,
                                    Date = v.UN.UN.EvaluationDate,
                                    EvalGroupId = v.UN.UN.EvalGroupId,
                                    EvalGroup = v.UN.EvalGroup,
                                    Evaluated = v.UN.UN.EvaluatedName,
                                    EvaluatedCode = v.UN.UN.EvaluatedCode,
                                    EvaluatedId = v.UN.UN.EvaluatedId,
                                    Evaluator = v.UN.UN.EvaluatorName,
                                    EvaluatorCode = v.UN.UN.EvaluatorCode,
                                    EvaluatorId = v.UN.UN.EvaluatorId,
                                    Note = v.UN.UN.NT == null ? 0 : (float)v.UN.UN.NT,
                                    EvaluatorType = v.UN.UN.EvaluatorType,
                                    EvaluatorIcon = v.UN.UN.EvaluatorType == (int)AVFFRNTUseData.EvaluatorTypes.CommitedEvaluator ? evalPRincRet : v.UN.UN.EvaluatorType == (int)AVFFRNTUseData.EvaluatorTypes.ThirdPartyEvaluator ? evalauxRet : whiteRet
                                  }).ToList());

      }



      // Throwing here means no object is created, so InitializationProc and ExportLinesToXML never
      // see empty Lines.
      if (this.Data.Lines.Count == 0)
        throw new InfoException("Não há dados para gerar o retatório." + Environment.NewLine + "Verifique o 'Relatório de pendências em avaliação' para esta avaliação.");

    }

    /// <summary>
    /// Sets the main report to NotesCRRPT.rpt over Data.Lines and one header subreport. Any
    /// exception is passed to Util.ShowEventHandlerError instead of being rethrown, so ReportInfo
    /// may already be set when the header step fails.
    /// </summary>
    public void InitializationProc(Exhibitor exhibitor)
    {
      try
      {
        var main = new CReportInfo
        {
          ReportPath = Util.App.CommonAppData.ApplicationFolderPath + "\\Reports\\" + "NotesCRRPT.rpt",
          ReportName = "NotesCRRPT.rpt",
          Data = Data.Lines
        };

        exhibitor.ReportInfo = main;

        var cpny = new CReportInfo
        {
          ReportPath = Util.App.CommonAppData.ApplicationFolderPath + "\\Reports\\" + "DiscCRRPTHeader.rpt",
          ReportName = "DiscCRRPTHeader.rpt"
        };

        var crrphead = new DefaultRPHeaderData();
        crrphead.ImageBoxRPTHeight = 96;
        crrphead.ImageBoxRPTWidth = 96;
        crrphead.EvalTitle = this.Data.Eval.Title;
        crrphead.Company = Data.CompanyInfo.Company;
        // Evaluator code and name are appended to the title only when a UserCode is present.
        crrphead.ReportTitle = "Relatório de Notas na Avaliação" + (Data.UserCode.IsNullOrBlank() ? "" : " Avaliador: " + Data.UserCode + " " + Data.UserName);
        // A missing date becomes 1 January 1001 rather than null; the same rule applies to the
        // three dates that follow.
        crrphead.StartDate = Data.Eval.StartDate.HasValue ? (DateTime)Data.Eval.StartDate : new DateTime(1001, 1, 1);
        crrphead.EndDate = Data.Eval.EndDate.HasValue ? (DateTime)Data.Eval.EndDate : new DateTime(1001, 1, 1);
        crrphead.RefStartDate = Data.Eval.RefStartDate.HasValue ? (DateTime)Data.Eval.RefStartDate : new DateTime(1001, 1, 1);
        crrphead.RefEndDate = Data.Eval.RefEndDate.HasValue ? (DateTime)Data.Eval.RefEndDate : new DateTime(1001, 1, 1);
        crrphead.HasWarnings = this.Data.HasWarnings;
        crrphead.ImageData = Data.CompanyInfo.ImageData;


        // The header data is a one-element list, and this header is the only subreport.
        cpny.Data = new List<DefaultRPHeaderData> { crrphead };
        exhibitor.SubReportsInfo = new List<CReportInfo> { cpny };

      }
      catch (Exception ex)
      {
        Util.ShowEventHandlerError(ex);
      }
    }

    /// <summary>
    /// Set by the constructor from the evaluation's title.
    /// </summary>
    public string ReportTitle { get; set; }



    /// <summary>
    /// Returns the relative gap between the two notes as a percentage of the larger one, and the
    /// result is the same whichever order the notes are passed in. Example: 3 and 4 give 100 -
    /// 3/4*100 = 25. It returns null when either note is null and 100 when exactly one note is
    /// zero.
    /// </summary>
    private float? CalcPercentDiscordance(float? NTEvaluator, float? NTEvaluated)
    {
      if (NTEvaluated == null || NTEvaluator == null)
        return null;

      // Checked before the zero test so that two zero notes give 0 rather than 100.
      if (NTEvaluator == NTEvaluated)
        return 0;

      if (NTEvaluated == 0 || NTEvaluator == 0)
        return 100;

      if (NTEvaluated > NTEvaluator)
      {
        float v = 100;
        var v1 = NTEvaluator / NTEvaluated;
        var v2 = v1 * 100;
        return v - v2;
      }
      else
      {
        float v = 100;
        var v1 = NTEvaluated / NTEvaluator;
        var v2 = v1 * 100;
        return v - v2;
      }
    }


    /// <summary>
    /// Maps each line of Data.Lines to NoteLineDataExp, serializes the list, adds field-description
    /// comments after the first line and writes the result to the given path.
    /// </summary>
    public void ExportLinesToXML(string file)
    {
      var nlexp = (from x in this.Data.Lines
                   select new NoteLineDataExp()
                   {
                     EvaluatorComment = x.Comment,
                     DiscFeedbacks = x.DiscFeedbacks,
                     DiscFeedbacksCount = x.DiscFeedbacksCount,
                     EvalId = x.EvalId,
                     Evaluated = x.Evaluated,
                     EvaluatedCode = x.EvaluatedCode,
                     EvaluatedId = x.EvaluatedId,
                     EvaluationDate = x.Date,
                     Evaluator = x.Evaluator,
                     EvaluatorCode = x.EvaluatorCode,
                     EvaluatorId = x.EvaluatorId,
                     EvaluatorType = x.EvaluatorType,
                     EVFDescription = x.AVFName,
                     EVFId = x.AVFId,
                     Feedbacks = x.Feedbacks,
                     FeedbacksCount = x.FeedbacksCount,
                     FeedbacksGP = x.FeedbacksGP,
                     FeedbacksGPCount = x.FeedbacksGPCount,
                     FeedbacksOrg = x.FeedbacksOrg,
                     FeedbacksOrgCount = x.FeedbacksOrgCount,
                     GroupId = x.EvalGroupId,
                     GroupName = x.EvalGroup,
                     NT = x.Note
                   }).ToList();


      XmlSerializer xs;
      xs = new XmlSerializer(typeof(List<NoteLineDataExp>));

      // The whole document is built in memory so its first line can be split off before writing.
      MemoryStream memoryStream = new MemoryStream();
      xs.Serialize(memoryStream, nlexp);
      // Rewinding is needed because Serialize leaves the position at the end of the stream.
      memoryStream.Position = 0;

      StreamReader _Input = new StreamReader(memoryStream);
      // The first line is the XML declaration, which must stay at the top of the file, so the
      // description comments are inserted after it.
      string firstLineString = _Input.ReadLine();

      string restString = _Input.ReadToEnd();
      // A plain text replace, so it also renames the list root ArrayOfNoteLineDataExp to
      // ArrayOfRegistro.
      restString = restString.Replace("NoteLineDataExp", "Registro");

      StringBuilder SB = new StringBuilder();
      SB.Append(firstLineString);
      SB.AppendLine();
      SB.AppendLine("<!-- Descrição dos campos dos registros  -->");
      SB.AppendLine("<!-- Registro: linha contendo a nota dada pelo avaliador ou avaliado no fator de avaliação para um avaliado. -->");
      SB.AppendLine("<!-- EvalId: identificação do processo de avaliação  -->");
      SB.AppendLine("<!-- GroupId: identificação do grupo de avaliação -->");
      SB.AppendLine("<!-- GroupName: nome do grupo de avaliação -->");
      SB.AppendLine("<!-- EVFId: identificação do fator de avaliação -->");
      SB.AppendLine("<!-- EVFDescription: nome do fator de avaliação -->");
      SB.AppendLine("<!-- NT: nota de avaliação ou autoavaliação -->");
      SB.AppendLine("<!-- EvaluatorId: identificação do avaliador -->");
      SB.AppendLine("<!-- EvaluatorCode: código do avaliador na empresa -->");
      SB.AppendLine("<!-- Evaluator: nome do avaliador -->");
      SB.AppendLine("<!-- EvaluatedId: identificação do avaliado -->");
      SB.AppendLine("<!-- EvaluatedCode: código do avaliado na empresa -->");
      SB.AppendLine("<!-- Evaluated: nome do avaliado -->");
      SB.AppendLine("<!-- EvaluationDate: data da avaliação -->");
      SB.AppendLine("<!-- EvaluatorComment: comentário do avaliador ou autoavaliador -->");
      // These descriptions are fixed text, so they need to be kept in step with the
      // NoteLineDataExp fields by hand.
      SB.AppendLine("<!-- EvaluatorType: tipo de avaliador: 0 para Principal; 1 para Auxiliar; 2 para Auto -->");
      SB.AppendLine("<!-- Feedbacks: orientações no que diz respeito ao avaliado (pode ou não haver) -->");
      SB.AppendLine("<!-- FeedbacksCount: uso interno do sistema -->");
      SB.AppendLine("<!-- FeedbacksGP: orientações orientações no que diz respeito ao grupo de avaliação (para desenvolvimentos futuros) -->");
      SB.AppendLine("<!-- FeedbacksGPCount: uso interno do sistema -->");
      SB.AppendLine("<!-- FeedbacksOrg: orientações no que diz respeito à organização como um todo (para desenvolvimentos futuros) -->");
      SB.AppendLine("<!-- FeedbacksOrgCount: uso interno do sistema -->");
      SB.AppendLine("<!-- DiscFeedbacks: Orientações baseadas nas discordâncias entre as notas de avaliação e autoavaliação em todos os fatores para o avaliado no grupo.  -->");
      SB.AppendLine("<!-- DiscFeedbacksCount:  uso interno do sistema  -->");
      SB.AppendLine();

      SB.Append(restString);

      // WriteAllText creates the file or overwrites an existing one.
      System.IO.File.WriteAllText(file, SB.ToString());
    }



  }
}
