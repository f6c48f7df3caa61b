/*
 * Implements the importer contract for users by validating an imported table, running the user
 * import and storing or retrieving import specifications through command objects. Validation and
 * import both append to one shared Errors list and then set ResultMessage from whether that list
 * holds anything. Errors raised by ValidateData are still present when Import runs, so Import
 * reports failure if validation found problems. The specification methods only pass their argument
 * to the matching command and hand back its Result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MineRex.DataImporter;
using BusinessPA;
using System.Windows;
using Csla;
using BusinessPA.BusObjects;
using MineRex;
using MineRex.ViewModels;

namespace ClientPA.ViewModels
{
    public class UsersImporter : ViewModelBase, IImporterObject
    {
        /// <summary>
        /// Raises change notification only when the text actually differs, so binding to an
        /// identical message triggers no update.
        /// </summary>
        private string m_ResultMessage;
        /// <summary>
        /// Created on first read by the Errors getter and only appended to here, so messages from
        /// several calls accumulate.
        /// </summary>
        private List<string> m_Errors;
        private List<string> m_Warnings;

        //--------------------------------------------------------------------------------------------//
        public UsersImporter()
        {
        }

        //--------------------------------------------------------------------------------------------//
        public string ResultMessage
        {
            get
            {
                return m_ResultMessage;
            }
            set
            {
                if (this.m_ResultMessage != value)
                {
                    m_ResultMessage = value;
                    OnPropertyChanged("ResultMessage");
                }
            }
        }

        //--------------------------------------------------------------------------------------------//
        public List<string> Errors
        {
            // Lazily creates the list so callers can always Add without a null check; assigning a
            // new list raises change notification, but adding to it does not.
            get
            {
                if (m_Errors == null)
                    m_Errors = new List<string>();
                return m_Errors;
            }
            set
            {
                if (m_Errors != value)
                {
                    m_Errors = value;
                    OnPropertyChanged("Errors");
                }
            }
        }

        //--------------------------------------------------------------------------------------------//
        public List<string> Warnings
        {
            // Same lazy creation as Errors; nothing in this class writes warnings.
            get
            {
                if (m_Warnings == null)
                    m_Warnings = new List<string>();
                return m_Warnings;
            }
            set
            {
                if (m_Warnings != value)
                {
                    m_Warnings = value;
                    OnPropertyChanged("Warnings");
                }
            }
        }

        //--------------------------------------------------------------------------------------------//
        public void ValidateData(DataImportTable data)
        {
            // The using block disposes the object after the checks, even if one of them throws.
            using (new WpfHourGlass())
            {
                foreach (DataImportColumn col in data.Columns)
                {
                    // Null columns and columns that allow duplicates are skipped; each cell
                    // becomes its string form, and null cells are grouped under the "(nulo)" key.
                    if (!col.IsNullColumn && !col.AllowDuplicatedValues)
                        foreach (var g in data.Rows.Select(row => row[col.SourceColumnIndex] == null ? null : row[col.SourceColumnIndex].ToString()).GroupBy(nu => nu == null ? "(nulo)" : nu.ToString()))
                        {
                            var idx = 0;
                            // The loop only counts, leaving idx equal to the number of rows with
                            // this value.
                            for (; idx < g.Count(); ++idx)
                            {
                            }
                            // For values A, B, A the group for A has idx 2, giving one error that
                            // names A; the group for B has idx 1 and adds nothing.
                            if (idx > 1)
                                Errors.Add("O campo '" + col.DisplayTargetFieldname + "' não permite valores duplicados, mas o valor '" + g.Key.ToString() + "' foi informado mais de uma vez para este campo.");
                        }
                }
            }

            // The message also reflects errors left from earlier calls.
            if (Errors.Count > 0)
                ResultMessage = "Há erros nas configurações de importação. Veja a lista abaixo.";
            else
                ResultMessage = "";
        }

        //--------------------------------------------------------------------------------------------//
        public void SaveSpecification(Specification specification)
        {
            cmdSaveSpecification.Execute(specification);
        }

        //--------------------------------------------------------------------------------------------//
        public void DeleteSpecification(Specification specification)
        {
            // Only the title is passed, so the command identifies the specification by title.
            cmdDeleteSpecification.Execute(specification.Title);
        }

        //--------------------------------------------------------------------------------------------//
        public Specification LoadSpecification(string specificationtitle)
        {
            return cmdLoadSpecification.Execute(specificationtitle).Result;
        }

        //--------------------------------------------------------------------------------------------//
        public List<Specification> ListAllSpecification()
        {
            return cmdListSpecification.Execute().Result;
        }

        //--------------------------------------------------------------------------------------------//
        public void Import(DataImportTable data)
        {
            using (new WpfHourGlass())
            {
                // The whole table goes to the command in one call, and its errors are merged into
                // Errors.
                var cmd = cmdImportUsers.Execute(data);
                if (cmd.Errors.Count > 0)
                    Errors.AddRange(cmd.Errors);

                // Success is reported only when no errors exist from this import or from earlier
                // validation.
                if (Errors.Count > 0)
                    ResultMessage = "Alguns ou todos os dados não puderam ser importados. Veja a lista abaixo.";
                else
                    ResultMessage = "Importações realizadas com sucesso!";
            }
        }

        //--------------------------------------------------------------------------------------------//

    }
}
