/*
 * Checks evaluation schemas as the schema editor saves them, for each database kind. NewSchema,
 * also used by other tests, builds a schema with one factor per name, each holding one phrase with
 * score levels 1..levels. The tests edit and reread factors, phrases and levels, and save and
 * reread discordance feedback. They show that made-up registration files are refused by
 * cmdRegisterScha. Last, a schema with its feedback and formula is serialized as the export does,
 * deleted, and brought back through SCHAImporter.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using BusinessPA.BusObjects;
using BusinessPA.DAL;
using MineRex;
using Xunit;

namespace PA.Tests
{
    /// <summary>Evaluation schemas, their factors, phrases, score levels and discordance feedback, as
    /// the schema list and the schema editor's dialogs save them; a schema exported to a file and imported again.</summary>
    public class SchemaTests
    {
        /// <summary>A schema saved by the schema editor, with one factor per name, each with one phrase scored 1..levels
        /// (the factor dialog saves the factor, the phrase dialog adds the phrase with its levels and saves the factor).</summary>
        public static SCHA NewSchema(int levels, params string[] factors)
        {
            SCHA scha = SCHA.NewSCHA();
            scha.SCHAName = Db.Unique("Esquema ");
            scha.Description = "Competências";
            // The schema is saved and the returned object kept before any factor is built from it.
            scha = scha.Save();
            foreach (string name in factors)
            {
                AVF avf = AVF.NewAVF(scha);
                avf.Description = name;
                avf.Meaning = "Significado de " + name;
                // The factor is saved first because its phrase is created from the saved factor's
                // Id.
                avf = avf.Save();
                AVFFR phrase = AVFFR.NewAVFFR(avf.Id);
                phrase.Description = name + ": cumpre o esperado";
                // Levels run from 1 to levels with Order one lower; for example, 3 gives NT 1, 2,
                // 3 at Order 0, 1, 2.
                for (int n = 1; n <= levels; n++)
                {
                    AVFFRNT level = AVFFRNT.NewAVFFRNT(phrase.Id);
                    level.NT = n;
                    level.Order = (short)(n - 1);
                    phrase.AVFFRNTS.AddItem(level);
                }
                avf.AVFFRS.AddItem(phrase);
                // The second save of the factor stores the phrase and its levels along with it.
                avf.Save();
            }
            return scha;
        }

        [Theory, MemberData(nameof(Db.Kinds), MemberType = typeof(Db))]
        public void SchemaWithFactorsPhrasesAndLevels(string kind)
        {
            Db.Use(kind);
            // A blank new schema fails validation.
            Assert.False(SCHA.NewSCHA().IsValid);
            SCHA scha = NewSchema(3, "Comunicação");

            SCHA listed = colSCHA.GetcolSCHA().Single(s => s.Id == scha.Id);
            Assert.Equal("Competências", listed.Description);
            AVF avf = colAVF.GetcolAVF(listed).Single();
            Assert.Equal("Comunicação", avf.Description);
            AVFFR phrase = avf.AVFFRS.Single();
            Assert.Equal(new float[] { 1, 2, 3 }, phrase.AVFFRNTS.OrderBy(n => n.Order).Select(n => n.NT));

            AVFFR empty = AVFFR.NewAVFFR(avf.Id);
            empty.Description = "Sem notas";
            // A phrase with no score levels fails validation; it is not added to the factor.
            Assert.False(empty.IsValid);
            avf.Description = "Comunicação escrita";
            phrase.Description = "Escreve com clareza";
            // Level 3 is removed and a level 5 is added at Order 2, so the levels read back as 1,
            // 2, 5. Saving only the factor stores the phrase changes as well.
            phrase.AVFFRNTS.Remove(phrase.AVFFRNTS.Single(n => n.NT == 3));
            AVFFRNT five = AVFFRNT.NewAVFFRNT(phrase.Id);
            five.NT = 5;
            five.Order = 2;
            phrase.AVFFRNTS.AddItem(five);
            avf.Save();
            listed.Description = "Revisado";
            listed.Save();

            SCHA read = colSCHA.GetcolSCHA().Single(s => s.Id == scha.Id);
            Assert.Equal("Revisado", read.Description);
            avf = colAVF.GetcolAVF(read).Single();
            Assert.Equal("Comunicação escrita", avf.Description);
            Assert.Equal("Escreve com clareza", avf.AVFFRS.Single().Description);
            Assert.Equal(new float[] { 1, 2, 5 }, avf.AVFFRS.Single().AVFFRNTS.OrderBy(n => n.Order).Select(n => n.NT));

            // Deleting the factor leaves the schema with none, before the schema itself is
            // deleted.
            AVF.DeleteAVF(avf);
            Assert.Empty(colAVF.GetcolAVF(read));
            SCHA.DeleteSCHA(read.Id);
            Assert.DoesNotContain(colSCHA.GetcolSCHA(), s => s.Id == scha.Id);
        }

        [Theory, MemberData(nameof(Db.Kinds), MemberType = typeof(Db))]
        public void DiscordanceFeedback(string kind)
        {
            Db.Use(kind);
            SCHA scha = NewSchema(5, "Comunicação", "Liderança");
            AVFInfo factor = colAVFInfo.GetcolAVFInfo(scha.Id).Single(a => a.Description == "Comunicação");
            DISCAVF disc = DISCAVF.NewDISCAVF(scha);
            disc.AVF = factor;
            disc.DiscDir = SentidoDeDiscordancia.AutoevalGreaterThanEval;
            disc.MinPerc = 20;
            disc.MaxPerc = 10;
            disc.FB = "Busque ouvir a avaliação dos colegas.";
            // MinPerc 20 above MaxPerc 10 fails validation; raising MaxPerc to 50 makes the
            // feedback savable.
            Assert.False(disc.IsValid);
            disc.MaxPerc = 50;
            disc.Save();

            DISCAVF read = colDISCAVF.GetcolDISCAVF(scha).Single();
            Assert.Equal((factor.Id, SentidoDeDiscordancia.AutoevalGreaterThanEval, 20f, 50f, "Busque ouvir a avaliação dos colegas."),
                (read.AVF.Id, read.DiscDir, read.MinPerc, read.MaxPerc, read.FB));
            read.FB = "Compare sua autoavaliação com a dos avaliadores.";
            read.Save();
            Assert.Equal("Compare sua autoavaliação com a dos avaliadores.", colDISCAVF.GetcolDISCAVF(scha).Single().FB);
        }

        /// <summary>SCHAListVM's registration of a schema: the .srg file decrypted, its registration put on a copy of the schema,
        /// cmdRegisterScha. Made-up files (no key; a key that does not verify) are refused and the schema stays unregistered.</summary>
        [Theory, MemberData(nameof(Db.Kinds), MemberType = typeof(Db))]
        public void MadeUpRegistrationFilesAreRefused(string kind)
        {
            Db.Use(kind);
            SCHA scha = NewSchema(2, "Ética");
            // There are two made-up keys: none at all, and 16 random bytes from a new Guid.
            foreach (byte[] key in new[] { null, Guid.NewGuid().ToByteArray() })
            {
                const BindingFlags internals = BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;
                // The registration's constructor and its name and key properties are not public,
                // so they are reached by reflection with these binding flags.
                object made = typeof(SCHARegistration).GetMethod("NewSCHARegistration", internals, new[] { typeof(string), typeof(int), typeof(int) })
                    .Invoke(null, new object[] { scha.Id, 1, 0 });
                typeof(SCHARegistration).GetProperty("RegistrationName", internals).SetValue(made, "Fulano");
                typeof(SCHARegistration).GetProperty("RegistrationKey", internals).SetValue(made, key);
                using Aes aes = Aes.Create();
                aes.Key = Util.fileKey;
                // The serialized registration is encrypted with the same file key and IV in CBC
                // mode, standing for a .srg file.
                byte[] file = aes.EncryptCbc(Util.SerializeObject(made), Util.IV);

                SCHARegistration regist = Util.DesserializeObject<SCHARegistration>(Util.DecryptFileBytes(file, Util.fileKey, Util.IV));
                regist.MarkMeOld();
                // The registration goes on a clone, so the schema object from NewSchema is left
                // unchanged.
                SCHA copy = scha.Clone();
                copy.Registration = regist;
                Assert.Equal("Informação de registro inválida.", Assert.Throws<InfoException>(() => cmdRegisterScha.Execute(copy)).Message);
            }
            // After both refusals, the stored schema still has no registration.
            Assert.Null(colSCHA.GetcolSCHA().Single(s => s.Id == scha.Id).Registration);
        }

        [Theory, MemberData(nameof(Db.Kinds), MemberType = typeof(Db))]
        public void ExportAndImportASchemaFile(string kind)
        {
            Db.Use(kind);
            SCHA scha = NewSchema(4, "Iniciativa");
            DISCAVF disc = DISCAVF.NewDISCAVF(scha);
            disc.AVF = colAVFInfo.GetcolAVFInfo(scha.Id).Single();
            disc.DiscDir = SentidoDeDiscordancia.EvalGreaterThanAutoeval;
            // Only MaxPerc is set; MinPerc keeps its default.
            disc.MaxPerc = 30;
            disc.FB = "Valorize mais o seu trabalho.";
            disc.Save();
            DISCAVFEX formula = FormulaTests.NewFormula(scha, FeedbackScope.Evaluated, "NotaDeAutoAvalEmFator(<-Iniciativa->) < 2", "Acredite em si.");
            FormulaTests.TestFormula(formula);
            formula.Save();

            // SCHAListVM's export writes the full schema (SCHAEditorVM.ExportSCHA); SCHAEditorVM.ImportSCHA reads it back and
            // imports it as new when the schema is not in the database, else replacing it.
            byte[] file = MineRex.Util.SerializeObject(cmdGetFullSCHA.Execute(scha.Id));
            // The schema is deleted so that the first import finds it absent and adds it as new.
            SCHA.DeleteSCHA(scha.Id);
            Assert.DoesNotContain(colSCHA.GetcolSCHA(), s => s.Id == scha.Id);
            SCHAData data = MineRex.Util.DesserializeObject<SCHAData>(file);
            // The second argument says whether the schema is already in the database; here it is
            // false, since the schema was just deleted.
            SCHA imported = SCHAImporter.ImportSCHA(data, colSCHA.GetcolSCHA().Any(s => s.Id == data.Id));
            // Importing the same file again with true replaces the schema, and its name still
            // reads back unchanged.
            SCHAImporter.ImportSCHA(MineRex.Util.DesserializeObject<SCHAData>(file), true);

            Assert.Equal(scha.SCHAName, colSCHA.GetcolSCHA().Single(s => s.Id == scha.Id).SCHAName);
            AVFFR phrase = colAVF.GetcolAVF(imported).Single().AVFFRS.Single();
            Assert.Equal("Iniciativa: cumpre o esperado", phrase.Description);
            Assert.Equal(new float[] { 1, 2, 3, 4 }, phrase.AVFFRNTS.OrderBy(n => n.Order).Select(n => n.NT));
            Assert.Equal("Valorize mais o seu trabalho.", colDISCAVF.GetcolDISCAVF(imported).Single().FB);
            DISCAVFEX importedFormula = colDISCAVFEX.GetcolDISCAVFEX(imported).Single();
            // The formula comes back with its text and marked as verified.
            Assert.Equal(("NotaDeAutoAvalEmFator(<-Iniciativa->) < 2", true), (importedFormula.Formula, importedFormula.Verified));
            // The formula's referenced factor is the imported phrase's factor, so the reference
            // points at the imported factor.
            Assert.Equal(phrase.AVFId, importedFormula.RefAVFs.Single().AVFId);
        }
    }
}
