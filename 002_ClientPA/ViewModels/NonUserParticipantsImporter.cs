/*
 * Validates and imports a table of non-user participants for one evaluation, and stores import
 * specifications through command objects. ValidateData checks every non-null column that forbids
 * duplicates. Import calls the import command with EvalId. Both append to Errors and set
 * ResultMessage from the total error count. This class never clears Errors, so messages from
 * validation and earlier imports remain and affect later ResultMessage values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MineRex.ViewModels;
using BusinessPA;
using BusinessPA.BusObjects;
using MineRex;
using MineRex.DataImporter;

namespace ClientPA.ViewModels
{
	public class NonUserParticipantsImporter : ViewModelBase, IImporterObject
	{
		private List<BusinessPA.BusObjects.NonUserParticipant> m_Result;
		private string m_EvalId;

		public NonUserParticipantsImporter(string evalId)
		{
			this.EvalId = evalId;
		}

		public List<BusinessPA.BusObjects.NonUserParticipant> Result 
		{
			get { return m_Result; }
			set 
			{	
				m_Result = value; 
			} 
		}

		public string EvalId 
		{
			get { return m_EvalId; }
			set 
			{	
				m_EvalId = value; 
			} 
		}
	
		private string m_ResultMessage;
		public string ResultMessage 
		{
			set
			{
				if (m_ResultMessage != value) 
				{
					m_ResultMessage = value;
					OnPropertyChanged("ResultMessage");
				}
			}
			get { return m_ResultMessage; }
		}

		private List<string> m_Errors;
		/// <summary>
		/// Created lazily on first read so callers can add to it without a null check.
		/// </summary>
		public List<string> Errors
		{
			get 
			{
				if (m_Errors == null) 
				{
					m_Errors = new List<string>();
				}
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

		private List<string> m_Warnings;
		public List<string> Warnings
		{
			get 
			{
				if (m_Warnings == null) 
				{
					m_Warnings = new List<string>();
				}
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
		
		public void ValidateData(DataImportTable data)
		{			
			using (new MineRex.WpfHourGlass())
			{				
				foreach (DataImportColumn col in data.Columns)
				{
					if (!col.IsNullColumn && !col.AllowDuplicatedValues)
					{
						// Assumes Rows is a List<object[]>. The column's values are grouped by
						// their string form, with null mapped to "(nulo)", and only groups of more
						// than one row are kept. For values A, B, A, null, null this yields groups
						// "A" and "(nulo)", and each is reported once.
						var qry = from row in (data.Rows as List<object[]>)
							.Select(row => row[col.SourceColumnIndex]) group row by (row == null ? "(nulo)" : row.ToString()) into grp
							where grp.Count() > 1 select grp;
						foreach (var grp in qry)
						{
							int itc = 0;
							// itc ends equal to the group's size, which the query already limits
							// to more than one.
							for (; itc < grp.Count(); itc++)
							{ }
							if (itc > 1)
							{
								Errors.Add("O campo '" + col.DisplayTargetFieldname +
									"' não permite valores duplicados, mas o valor '" +
									grp.Key.ToString() +
									"' foi informado mais de uma vez para este campo.");
							}
						}
					}
				}				
				// Counts every entry in Errors, including any left from earlier calls.
				if (this.Errors.Count > 0)
				{
					this.ResultMessage = "Há erros nas configurações de importação. Veja a lista abaixo.";
				}
				else
				{
					this.ResultMessage = "";
				}
			}	
		}

		public void SaveSpecification(Specification specification)
		{
			cmdSaveSpecification.Execute(specification);
		}

		public void DeleteSpecification(Specification specification)
		{
			// Deletion passes only the specification's title to the command.
			cmdDeleteSpecification.Execute(specification.Title);
		}

		public Specification LoadSpecification(string specificationtitle)
		{
			return cmdLoadSpecification.Execute(specificationtitle).Result;
		}

		public List<Specification> ListAllSpecification()
		{
			return cmdListSpecification.Execute().Result;
		}

		public void Import(DataImportTable data)
		{			
			//Invoca o serviço de importação do backend
			using (new MineRex.WpfHourGlass())
			{
				// The command's Result replaces any earlier Result, and its errors are appended to
				// the ones already listed.
				cmdImportNonUserParticipants cmdImport = cmdImportNonUserParticipants.Execute(data, this.EvalId);
				this.Result = cmdImport.Result;				
				if (cmdImport.Errors.Count > 0)
				{
					Errors.AddRange(cmdImport.Errors);
				}
				if (this.Errors.Count > 0)
				{
					this.ResultMessage = "Alguns ou todos os dados não puderam ser importados. Veja a lista abaixo.";
				}
				else
				{
					this.ResultMessage = "Importações realizadas com sucesso!";
				}
			}
		}
	}
}
