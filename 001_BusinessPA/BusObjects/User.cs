/*
 * Defines a CSLA editable business object for a user account. Its registered properties hold
 * identity, contact data, flags, password fields and a lazily loaded child collection of group
 * links, and validation rules check those properties. Static factories go through DataPortal,
 * whose Create, Fetch, Insert, Update and Delete overrides get a DAL from DALManager and commit
 * its transaction. Each instance subscribes, at construction and after deserialization, to a
 * static ObjectUpdated event through weak handlers. Saving an instance raises that event with the
 * saved object, and any other instance with the same Id but a different ConcurrencyId copies that
 * object's values and group links into itself.
 */
using System;
using Csla;
using Csla.Core;
using Csla.Extensions;
using BusinessPA.DAL;
using System.Data;
using Csla.Validation;
using System.ComponentModel;
using System.Linq;
using System.Text.RegularExpressions;
using MineRex;
using System.IO;

namespace BusinessPA.BusObjects
{
		[Serializable()]
	public class User : BusinessBase<User>, IUAMember, IUGMember
		{
		#region Business Methods

		/// <summary>
		/// Shared by every User instance; holds only the weak wrappers built in the add accessor
		/// below, not the callers' delegates themselves.
		/// </summary>
		protected static EventHandler<EventArgs> ObjectUpdatedHandlers;

		/// <summary>Occurs when object information changes.</summary>
		public static  event EventHandler<EventArgs> ObjectUpdated
		{
			// Each handler is wrapped by MakeWeak before it is stored. If an existing wrapper
			// already points at the same method on the same target object, the handler is not
			// added again, so an instance that subscribes twice still gets one call.
			add
			{
				// The lambda given to MakeWeak removes this wrapper from the shared delegate when
				// it unsubscribes itself.
				EventHandler<EventArgs> weakValue = value.MakeWeak(eh => ObjectUpdatedHandlers -= eh);
				if (ObjectUpdatedHandlers == null)
					ObjectUpdatedHandlers += weakValue;
				else
				{
					Delegate[] listOfHandlers = ObjectUpdatedHandlers.GetInvocationList();
					for (int i = 0; i < listOfHandlers.Count(); ++i)
					{
						// The cast expects every entry in the invocation list to be a weak
						// wrapper, which holds as long as entries are added only through this
						// accessor.
						Csla.WeakEvents.IWeakEventHandler<EventArgs> weh = (Csla.WeakEvents.IWeakEventHandler<EventArgs>)
						listOfHandlers.ElementAt(i).Target;
						if (weh.TargetHandler == value.Method &
						weh.OriginalTarget == value.Target)
						{
							// the delegate is already subscribed to the event
							// no need to re-subscribe, so we exit this event subscription
							return;
						}
					}
					ObjectUpdatedHandlers += weakValue;
				}
			}
			// Matches the handler by method and original target, removes the first matching
			// wrapper and stops. With no subscribers or a null handler, nothing happens.
			remove
			{
				if (ObjectUpdatedHandlers != null)
				{
					if (value != null)
					{
						Delegate[] listOfHandlers = ObjectUpdatedHandlers.GetInvocationList();
						for (int i = 0; i < listOfHandlers.Count(); ++i)
						{
							EventHandler<EventArgs> registeredHandler = (EventHandler<EventArgs>)listOfHandlers.ElementAt(i);
							Csla.WeakEvents.IWeakEventHandler<EventArgs> weh = (Csla.WeakEvents.IWeakEventHandler<EventArgs>)registeredHandler.Target;
							if (weh.TargetHandler == value.Method &
							weh.OriginalTarget == value.Target)
							{
								ObjectUpdatedHandlers -= registeredHandler;
								// the delegate is subscribed
								// so we exit after unsubscribing it
								return;
							}
						}
					}
				}
			}
		}

		/// <summary>Raises the <see cref="ObjectUpdated"/> event.</summary>
		/// <param name="sender"></param>
		public static void RaiseObjectUpdated(object sender, EventArgs e)
		{
			// Calls every stored wrapper in subscription order; with no subscribers the call does
			// nothing.
			if (ObjectUpdatedHandlers != null)
				ObjectUpdatedHandlers(sender, e);
		}

		/// <summary>
		/// The constructor is private, so instances come from the factories through DataPortal;
		/// each one subscribes to ObjectUpdated and to its own Saved event here.
		/// </summary>
		private User() { /* require use of factory method */ MyInitializeThis(); }

		/// <summary>
		/// Recomputed from Password on every read, so its value follows any change to Password.
		/// </summary>
		public int PasswordHashCode
		{
			get { return this.Password.GetStableHashCode(); }
		}

		public string MemberTitle
		{
			get { return this.Name; }
		}

		/// <summary>
		/// Because the field is not serialized and not undoable, selection lasts only for the live
		/// instance and is false again after deserialization.
		/// </summary>
		[NonSerialized][NotUndoable] bool m_IsSelected =false;
		public bool IsSelected
		{
			get { return m_IsSelected; }
			// Raises a change notification only when the value really changes.
			set { if (m_IsSelected != value) { m_IsSelected = value; OnPropertyChanged("IsSelected"); } }
		}
		#endregion
		/// <summary>
		/// Marks Id as the primary key and identity for data-binding components.
		/// </summary>
		[DataObjectField(true, true)]
		public string Id
		{
			get { return GetProperty(IdProperty); }
			set { SetProperty(IdProperty, value); }
		}

		public byte[] ImageBytes
		{
			get { return GetProperty(ImageBytesProperty); }
			set { SetProperty(ImageBytesProperty, value);  }
		}

		public string Name
		{
			get { return GetProperty(NameProperty); }
			// MemberTitle is read from Name, so bound views are also told that MemberTitle
			// changed.
			set { SetProperty(NameProperty, value);  OnPropertyChanged("MemberTitle"); }
		}

		public string Email
		{
			get { return GetProperty(EmailProperty); }
			set { SetProperty(EmailProperty, value); OnPropertyChanged("Email"); }
		}

		public string LoginId
		{
			get { return GetProperty(LoginIdProperty); }
			set { SetProperty(LoginIdProperty, value); }
		}

		public string CustomerCode
		{
			get { return GetProperty(CustomerCodeProperty); }
			set { SetProperty(CustomerCodeProperty, value); }
		}

		public string IdUnidadeAdministrativa
		{
			get { return GetProperty(IdUnidadeAdministrativaProperty); }
			set { SetProperty(IdUnidadeAdministrativaProperty, value); }
		}
		
		public bool IsAdmin
		{
			get { return GetProperty(IsAdminProperty); }
			set { SetProperty(IsAdminProperty, value); }
		}

		public bool Active
		{
			get { return GetProperty(ActiveProperty); }
			set { SetProperty(ActiveProperty, value); }
		}

		public bool MustChangePassword
		{
			get { return GetProperty(MustChangePasswordProperty); }
			set { SetProperty(MustChangePasswordProperty, value); }
		}

		/// <summary>
		/// This setter and the other password and recovery setters below pass the value through
		/// Util.TrimTxt before storing it.
		/// </summary>
		public string OldPassword
		{
			get { return GetProperty(OldPasswordProperty); }
			set { SetProperty(OldPasswordProperty, Util.TrimTxt(value)); }
		}

		public string Password
		{
			get { return GetProperty(PasswordProperty); }
			set { SetProperty(PasswordProperty, Util.TrimTxt(value)); }
		}
		
		public string ConfirmationPassword
		{
			get { return GetProperty(ConfirmationPasswordProperty); }
			set { SetProperty(ConfirmationPasswordProperty, Util.TrimTxt(value)); }
		}

		public string NewPassword
		{
			get { return GetProperty(NewPasswordProperty); }
			set { SetProperty(NewPasswordProperty, Util.TrimTxt(value)); }
		}

		public string PasswordRecoveryQuestion
		{
			get { return GetProperty(PasswordRecoveryQuestionProperty); }
			set { SetProperty(PasswordRecoveryQuestionProperty, Util.TrimTxt(value)); }
		}

		public string PasswordRecoveryAnswer
		{
			get { return GetProperty(PasswordRecoveryAnswerProperty); }
			set { SetProperty(PasswordRecoveryAnswerProperty, Util.TrimTxt(value)); }
		}

		public string PasswordRecoveryAnswerConfirmation
		{
			get { return GetProperty(PasswordRecoveryAnswerConfirmationProperty); }
			set { SetProperty(PasswordRecoveryAnswerConfirmationProperty, Util.TrimTxt(value)); }
		}

		/// <summary>
		/// Increased by one after each row written by insert or update. ObjectUpdatedHandler
		/// compares it to decide whether another copy holds a newer save.
		/// </summary>
		public int ConcurrencyId
		{
			get { return GetProperty(ConcurrencyIdProperty); }
			set { SetProperty(ConcurrencyIdProperty, value); }
		}
		
		/// <summary>
		/// Lazy load: on the first read, or whenever the field holds null, the group links for this
		/// Id are fetched and stored with LoadProperty, which does not mark the object dirty.
		/// </summary>
		public colUserXGroup GROUPS
		{
			get
			{
				if (!FieldManager.FieldExists(GROUPSProperty) || ReadProperty(GROUPSProperty) == null)
				{
					colUserXGroup temp = colUserXGroup.GetcolUserXGroup(this.Id, true); 
					LoadProperty(GROUPSProperty, temp);
				}
				return GetProperty(GROUPSProperty);
			}
			set { SetProperty(GROUPSProperty, value); }
		}
		
		
		/// <summary>
		/// Keeps in-memory copies of the same user in step after any one of them is saved.
		/// </summary>
		protected void ObjectUpdatedHandler(object sender, EventArgs e)
		{
			try
			{
				// The instance that raised the event ignores its own notice.
				if (sender == this)
					return;
				if (((User)sender).Id != this.Id)
					return;

				User user = sender as User;
				if (user.Id == this.Id)
				{
					// For example, if this copy holds ConcurrencyId 3 and the saved copy now holds
					// 4, the values are copied; if both hold 4, nothing changes.
					if (user.ConcurrencyId != this.ConcurrencyId)
					{
						using (BypassPropertyChecks)
						{
							ISupportUndo undo = this;
							// The current edit depth is remembered and every pending edit is
							// cancelled, so the copied values become the base state. The same
							// depth is reopened afterwards, which keeps the undo depth that bound
							// editors expect.
							int editLevel = ((IUndoableObject)this).EditLevel;
							while (((IUndoableObject)this).EditLevel > 0) undo.CancelEdit();

							this.Active = user.Active;
							this.Name = user.Name;
							this.Email = user.Email;
							this.IsAdmin = user.IsAdmin;
							this.MustChangePassword = user.MustChangePassword;
							this.ConfirmationPassword = user.ConfirmationPassword;
							this.LoginId = user.LoginId;
							this.CustomerCode = user.CustomerCode;
							this.NewPassword = user.NewPassword;
							this.OldPassword = user.OldPassword;
							this.Password = user.Password;
							this.PasswordRecoveryAnswer = user.PasswordRecoveryAnswer;
							this.PasswordRecoveryAnswerConfirmation = user.PasswordRecoveryAnswer;
							this.PasswordRecoveryQuestion = user.PasswordRecoveryQuestion;
							this.ImageBytes = user.ImageBytes;
							this.IdUnidadeAdministrativa = user.IdUnidadeAdministrativa;
							this.ConcurrencyId = user.ConcurrencyId;

							// The group list is cloned and unmarked as a child so its pending
							// edits can be cancelled directly, then marked as a child again before
							// it is attached to this instance.
							colUserXGroup gROUPSTemp = user.GROUPS.Clone();
							gROUPSTemp.UnmarkAsChild();
							while (((IUndoableObject)gROUPSTemp).EditLevel > 0) gROUPSTemp.CancelEdit();
							gROUPSTemp.MarkMeAsChild();
							this.GROUPS = gROUPSTemp;

							// The copied values come from a saved object, so this copy is marked
							// as existing and clean.
							this.MarkOld();

							while (editLevel > 0) { undo.BeginEdit(); editLevel--; }
						}
						// Rules run outside the bypass block so that broken-rule state matches the
						// copied values.
						this.ValidationRules.CheckRules();
					}
				}

			}
			catch (Exception ex)
			{
				// Errors are shown instead of rethrown, so a failing subscriber does not abort the
				// multicast call that was made from the saving instance.
				Util.ShowEventHandlerError(ex);
			}
		}

		public static User NewUser()
		{
			// Goes through DataPortal_Create, which gives the new object a fresh Id.
			return DataPortal.Create<User>();
		}

		public static User NewUser(UserData data)
		{
			User obj = DataPortal.Create<User>();
			obj.InitializeFromData(data);
			// The data describes an existing record, so the object is marked old and its next save
			// runs Update instead of Insert.
			obj.MarkOld();
			return obj;
		}

		/// <summary>
		/// Copies a DAL record into this object. The stored password goes into Password,
		/// NewPassword and ConfirmationPassword, so the rules requiring an old password or a
		/// matching confirmation are satisfied until the user types a new password.
		/// </summary>
		public void InitializeFromData(BusinessPA.DAL.UserData data)
		{
			using (BypassPropertyChecks)
			{
				this.Id = data.Id;
				this.Name = data.Name;
				this.Email = data.Email;
				this.Active = data.Active;
				this.IsAdmin = data.IsAdmin;
				this.MustChangePassword = data.MustChangePassword;
				this.ConfirmationPassword = data.Password;
				this.LoginId = data.LoginId;
				this.CustomerCode = data.CustomerCode;
				this.NewPassword = data.Password;
				this.OldPassword = string.Empty;
				this.Password = data.Password;
				this.PasswordRecoveryAnswer = data.PasswordRecoveryAnswer;
				this.PasswordRecoveryAnswerConfirmation = data.PasswordRecoveryAnswer;
				this.PasswordRecoveryQuestion = data.PasswordRecoveryQuestion;
				this.ImageBytes = data.ImageBytes;
				this.IdUnidadeAdministrativa = data.IdUnidadeAdministrativa;
				this.ConcurrencyId = data.ConcurrencyId;

				this.MarkOld();
			}
			this.ValidationRules.CheckRules();
		}

		public static User GetUser(string UserID)
		{
			return DataPortal.Fetch<User>(new SingleCriteria<User, string>(UserID));
		}

		public static void DeleteUser(string UserID)
		{
			DataPortal.Delete(new SingleCriteria<User, string>(UserID));
		}

		#region Data Access Portal



		/// <summary>Create new user object from factory.</summary>
		[RunLocal]
		protected override void DataPortal_Create()
		{
			using (BypassPropertyChecks)
			{
				// The GUID text loses its hyphens, leaving a 32-character hexadecimal Id.
				this.Id = Guid.NewGuid().ToString().Replace("-", "");
			}
			this.ValidationRules.CheckRules();
		}
		
		/// <summary>
		/// Loads one user by the Id held in a SingleCriteria and seeds the password fields the same
		/// way as InitializeFromData.
		/// </summary>
		protected override void DataPortal_Fetch(object criteria)
		{
			using (IDALPA dal = DALManager.GetDAL())
			{
				if (criteria == null)
					throw new Exception("Faltando informar critério para busca de usuário.");
				string UserID = ((SingleCriteria<User, string>)criteria).Value;
				UserData item = dal.Fetch_User(UserID);
				// The commit runs before the null check, so the transaction is closed even when no
				// row is found.
				dal.CommitTransaction();
				if (item == null)
					throw new InfoException("Não foi possível encontrar os dados do usuário com identificação:'" + UserID + "'.");

				using (BypassPropertyChecks)
				{
					this.Id = item.Id;
					this.Name = item.Name;
					this.Email = item.Email;
					this.ImageBytes = item.ImageBytes;
					this.Active = item.Active;
					this.IsAdmin = item.IsAdmin;
					this.MustChangePassword = item.MustChangePassword;
					this.ConfirmationPassword = item.Password;
					this.LoginId = item.LoginId;
					this.CustomerCode = item.CustomerCode;
					this.NewPassword = item.Password;
					this.OldPassword = string.Empty;
					this.Password = item.Password;
					this.PasswordRecoveryAnswer = item.PasswordRecoveryAnswer;
					this.PasswordRecoveryQuestion = item.PasswordRecoveryQuestion;
					this.IdUnidadeAdministrativa = item.IdUnidadeAdministrativa;
					this.ConcurrencyId = item.ConcurrencyId;
				}
			}
		}

		protected override void DataPortal_Insert()
		{
			using (IDALPA dal = DALManager.GetDAL())
			{
				using (BypassPropertyChecks)
				{
					// The row is written first, then ConcurrencyId is increased and child objects
					// such as GROUPS are saved, all before the commit.
					dal.Insert_User(this);
					this.ConcurrencyId++;
					FieldManager.UpdateChildren(this);
					dal.CommitTransaction();
				}
			}
		}

		protected override void DataPortal_Update()
		{
			using (IDALPA dal = DALManager.GetDAL())
			{
				using (BypassPropertyChecks)
				{
					// A save that only changed group links skips the user row and leaves
					// ConcurrencyId as it was, but children are still saved.
					if (this.IsSelfDirty)
					{
						dal.Update_User(this);
						this.ConcurrencyId++;
					}
					FieldManager.UpdateChildren(this);
					dal.CommitTransaction();
				}
			}
		}

		protected override void DataPortal_DeleteSelf()
		{
			// Deletes through the same criteria path as DeleteUser, using this object's Id.
			DataPortal_Delete(new SingleCriteria<User, string>(Id));
		}

		protected override void DataPortal_Delete(object criteria)
		{
			string UserID = null;
			if (criteria != null)
			{
				// Criteria of any other type makes the cast yield null, and reading Value then
				// throws.
				UserID = (criteria as SingleCriteria<User, string>).Value;
			}
			else
				throw new Exception("Faltando informar critério para exclusão de usuário.");

			using (IDALPA dal = DALManager.GetDAL())
			{
				dal.Delete_User(UserID);
				dal.CommitTransaction();
			}
		}

		#endregion

#region Validation Rules

		/// <summary>
		/// Builds the roles for each action once per type, as shown by the HasExecuteAllowedRoles
		/// check. Roles are the group names whose permission on the user sheet has the matching
		/// flag; a permission holding Read and Deactivate grants both actions. If no group matches,
		/// no roles are registered.
		/// </summary>
		protected override void AddAuthorizationRules()
		{
			{
				if (!AuthorizationRules.HasExecuteAllowedRoles("Visualizar"))
				{
					// Visualizar
					var groups = (from g in SystemObject.AllPermissions.Where(g => g.EntityName == "Usuário"
								  && g.EntityType == EntityTypes.Sheet
								  && ((g.PermissionTypes & PermissionTypes.Read) > PermissionTypes.None))
								  select g.GroupName).ToList();

					if (groups.Count > 0)
						AuthorizationRules.AllowExecute("Visualizar", groups.ToArray());
				}
			}
			{
				if (!AuthorizationRules.HasExecuteAllowedRoles("Desativar"))
				{
					// Desativar
					var groups = (from g in SystemObject.AllPermissions.Where(g => g.EntityName == "Usuário"
								  && g.EntityType == EntityTypes.Sheet
								  && ((g.PermissionTypes & PermissionTypes.Deactivate) > PermissionTypes.None))
								  select g.GroupName).ToList();

					if (groups.Count > 0)
						AuthorizationRules.AllowExecute("Desativar", groups.ToArray());
				}
			}
		}

		protected static void AddObjectAuthorizationRules()
		{
		}

		/// <summary>Adds business rules.</summary>
		protected override void AddBusinessRules()
		{
			// The third argument of each rule is its priority; lower numbers run first for a
			// property.
			base.AddBusinessRules();
			ValidationRules.AddRule(CommonRules.StringRequired, IdProperty, 1);
			ValidationRules.AddRule(CommonRules.StringRequired, LoginIdProperty, 2);
			ValidationRules.AddRule(CommonRules.StringRequired, CustomerCodeProperty, 3);

			RuleHandler RuleCheck = (o, r) =>
			{
				if (Util.IsNullOrBlank(((User)o).Name))
				{
					r.Description = ("Nome não pode ser nulo.");
					return (false);
				}
				return (true);
			};
			ValidationRules.AddRule(RuleCheck, NameProperty, 4);

			// E-mail
			RuleCheck = (o, r) =>
			{
				if (!Util.IsNullOrBlank(((User)o).Email))
				{
					if (!Regex.IsMatch(((User)o).Email, // modelo: A a Z, hifen, números e pontos:
							@"\A(?:[a-z0-9!#$%&'*+/=?^_`{|}~-]+(?:\.[a-z0-9!#$%&'*+/=?^_`{|}~-]+)*@(?:[a-z0-9](?:[a-z0-9-]*[a-z0-9])?\.)+[a-z0-9](?:[a-z0-9-]*[a-z0-9])?)\Z",
							RegexOptions.IgnoreCase))
					{
						r.Description = ("E-mail inválido.");
						return (false);
					}
					else
						return (true);
				}
				return (true);
			};

			ValidationRules.AddRule(RuleCheck, EmailProperty, 4);

			RuleCheck = (o, r) =>
			{
				User user = o as User;

				// For a saved user, a NewPassword that differs from Password means a change, and
				// then OldPassword must be given.
				if (!user.IsNew && user.NewPassword != user.Password)
					if (Util.IsNullOrBlank(user.OldPassword))
					{
						r.Description = ("Faltando informar senha antiga.");
						return (false);
					}
				return (true);
			};

			ValidationRules.AddRule(RuleCheck, OldPasswordProperty, 5);

			RuleCheck = (o, r) =>
			{
				User user = o as User;

				// During a change, OldPassword must equal the stored Password. With Password
				// "abc", NewPassword "xyz" and OldPassword "abd", this rule fails.
				if (!user.IsNew && user.Password != user.NewPassword)
					if (user.Password != user.OldPassword)
					{
						r.Description = ("Senha antiga incorreta.");
						return (false);
					}
				return (true);
			};

			ValidationRules.AddRule(RuleCheck, OldPasswordProperty, 6);

			RuleCheck = (o, r) =>
			{
				if (Util.IsNullOrBlank((o as User).NewPassword))
				{
					r.Description = ("Nova senha não pode ser nula.");
					return (false);
				}
				return (true);
			};

			ValidationRules.AddRule(RuleCheck, NewPasswordProperty, 1);

			RuleCheck = (o, r) =>
			{
				User user = o as User;

				// Any difference fails, including a blank confirmation when NewPassword is not
				// blank.
				if (user.ConfirmationPassword != user.NewPassword)
				{
					r.Description = ("Senha de confirmação diferente da senha.");
					return (false);
				}
				return (true);
			};

			ValidationRules.AddRule(RuleCheck, ConfirmationPasswordProperty, 7);


			RuleCheck = (o, r) =>
			{
				User user = o as User;

				if (!Util.IsNullOrBlank(user.NewPassword) & Util.IsNullOrBlank(user.ConfirmationPassword))
				{
					r.Description = ("Senha de confirmação não pode ser nula.");
					return (false);
				}
				return (true);
			};

			ValidationRules.AddRule(RuleCheck, ConfirmationPasswordProperty, 8);

			RuleCheck = (o, r) =>
			{
				User user = o as User;

				// Together with the next rule, the recovery question and answer must be both
				// filled or both blank.
				if (!Util.IsNullOrBlank(user.PasswordRecoveryQuestion) & Util.IsNullOrBlank(user.PasswordRecoveryAnswer))
				{
					r.Description = ("Faltando informar a resposta de recuperação da senha.");
					return (false);
				}
				return (true);
			};

			ValidationRules.AddRule(RuleCheck, PasswordRecoveryAnswerProperty, 9);

			RuleCheck = (o, r) =>
			{
				User user = o as User;

				if (!Util.IsNullOrBlank(user.PasswordRecoveryAnswer) & Util.IsNullOrBlank(user.PasswordRecoveryQuestion))
				{
					r.Description = ("Resposta a pergunta de recuperação da senha informada, mas não há pergunta.");
					return (false);
				}
				return (true);
			};

			ValidationRules.AddRule(RuleCheck, PasswordRecoveryAnswerProperty, 10);

			RuleCheck = (o, r) =>
			{
				User user = o as User;

				if (user.PasswordRecoveryAnswerConfirmation != user.PasswordRecoveryAnswer)
				{
					r.Description = ("Confirmação de resposta à pergunta de recuperação da senha difere da resposta digitada.");
					return (false);
				}

				return (true);
			};

			ValidationRules.AddRule(RuleCheck, PasswordRecoveryAnswerConfirmationProperty, 11);

			// Length limits: login id and all password fields 12, name 60, customer code 30,
			// recovery question 70, answer and its confirmation 30. Priority 99 places them after
			// the other rules.
			DecoratedRuleArgs ruleArgs = new DecoratedRuleArgs(LoginIdProperty);
			ruleArgs.Add("MaxLength", 12);
			ValidationRules.AddRule(CommonRules.StringMaxLength, ruleArgs, 99);
			ruleArgs = new DecoratedRuleArgs(CustomerCodeProperty);
			ruleArgs.Add("MaxLength", 30);
			ValidationRules.AddRule(CommonRules.StringMaxLength, ruleArgs, 99);

			ruleArgs = new DecoratedRuleArgs(NameProperty);
			ruleArgs.Add("MaxLength", 60);
			ValidationRules.AddRule(CommonRules.StringMaxLength, ruleArgs, 99);

			ruleArgs = new DecoratedRuleArgs(OldPasswordProperty);
			ruleArgs.Add("MaxLength", 12);
			ValidationRules.AddRule(CommonRules.StringMaxLength, ruleArgs, 99);

			ruleArgs = new DecoratedRuleArgs(NewPasswordProperty);
			ruleArgs.Add("MaxLength", 12);
			ValidationRules.AddRule(CommonRules.StringMaxLength, ruleArgs, 99);

			ruleArgs = new DecoratedRuleArgs(ConfirmationPasswordProperty);
			ruleArgs.Add("MaxLength", 12);
			ValidationRules.AddRule(CommonRules.StringMaxLength, ruleArgs, 99);

			ruleArgs = new DecoratedRuleArgs(PasswordRecoveryQuestionProperty);
			ruleArgs.Add("MaxLength", 70);
			ValidationRules.AddRule(CommonRules.StringMaxLength, ruleArgs, 99);

			ruleArgs = new DecoratedRuleArgs(PasswordRecoveryAnswerProperty);
			ruleArgs.Add("MaxLength", 30);
			ValidationRules.AddRule(CommonRules.StringMaxLength, ruleArgs, 99);

			ruleArgs = new DecoratedRuleArgs(PasswordRecoveryAnswerConfirmationProperty);
			ruleArgs.Add("MaxLength", 30);
			ValidationRules.AddRule(CommonRules.StringMaxLength, ruleArgs, 99);



			// Changing NewPassword rechecks OldPassword and ConfirmationPassword. Changing the
			// recovery question rechecks the answer, and changing the answer rechecks its
			// confirmation.
			ValidationRules.AddDependentProperty(NewPasswordProperty, OldPasswordProperty);
			ValidationRules.AddDependentProperty(NewPasswordProperty, ConfirmationPasswordProperty);

			ValidationRules.AddDependentProperty(PasswordRecoveryQuestionProperty, PasswordRecoveryAnswerProperty);
			ValidationRules.AddDependentProperty(PasswordRecoveryAnswerProperty, PasswordRecoveryAnswerConfirmationProperty);


		}

		public override object GetIdValue()
		{
			// Used by CSLA as this object's identity value.
			return Id;
		}

		#endregion

		/// <summary>
		/// Called from the constructor and after deserialization, because a deserialized copy has
		/// no event subscriptions. The duplicate check in the add accessor keeps this from
		/// subscribing the same instance twice.
		/// </summary>
		private void MyInitializeThis()
		{
			// Subscribe to events.
			ObjectUpdated += ObjectUpdatedHandler;
			this.Saved += User_Saved;
		}

		/// <summary>
		/// Exposes the protected MarkOld and MarkClean to code outside the class.
		/// </summary>
		public void MarkMeOld()
		{
			this.MarkOld();
		}

		public void MarkMeClean()
		{
			this.MarkClean();
		}
		protected override void OnDeserialized(System.Runtime.Serialization.StreamingContext context)
		{
			base.OnDeserialized(context);
			MyInitializeThis();
		}
		private void User_Saved(object sender, Csla.Core.SavedEventArgs e)
		{
			// Broadcasts the object returned by the save, whose ConcurrencyId has already been
			// increased, so copies with the older value refresh themselves.
			RaiseObjectUpdated((User)e.NewObject, null);
		}

		public bool IsInRole(string role)
		{
			// Reports membership for every role, whatever the argument.
			return (true);
		}







		#region Property Definitions

		/// <summary>
		/// Registration order and defaults: Id, Password and the other password fields default to
		/// empty, and Active and MustChangePassword default to true.
		/// </summary>
		public static readonly PropertyInfo<String> IdProperty =
				RegisterProperty<String>(new PropertyInfo<String>("Id", "Id", string.Empty));

		public static readonly PropertyInfo<byte[]> ImageBytesProperty =
				RegisterProperty<byte[]>(new PropertyInfo<byte[]>("ImageBytes", "ImageBytes"));

		/// <summary>Metadata property registration</summary>
		public static readonly PropertyInfo<string> NameProperty =
				RegisterProperty<string>(new PropertyInfo<string>("Name", "Nome"));

		public static readonly PropertyInfo<string> EmailProperty =
				RegisterProperty<string>(new PropertyInfo<string>("Email", "E-mail"));

		public static readonly PropertyInfo<string> LoginIdProperty =
			  RegisterProperty<string>(new PropertyInfo<string>("LoginId", "Id. Login"));

		public static readonly PropertyInfo<string> CustomerCodeProperty =
			RegisterProperty<string>(new PropertyInfo<string>("CustomerCode", "Código na empresa", ""));

		public static readonly PropertyInfo<string> IdUnidadeAdministrativaProperty =
			RegisterProperty<string>(new PropertyInfo<string>("IdUnidadeAdministrativa", "Id. UnidadeAdministrativa", ""));

		public static readonly PropertyInfo<bool> IsAdminProperty =
				RegisterProperty<bool>(new PropertyInfo<bool>("IsAdmin", "Administrador"));

		public static readonly PropertyInfo<bool> ActiveProperty =
			  RegisterProperty<bool>(new PropertyInfo<bool>("Active", "Ativado", true));

		public static readonly PropertyInfo<bool> MustChangePasswordProperty =
				RegisterProperty<bool>(new PropertyInfo<bool>("MustChangePassword", "", true));

		public static readonly PropertyInfo<string> OldPasswordProperty =
			RegisterProperty<string>(new PropertyInfo<string>("OldPassword", "Senha antiga", string.Empty));

		public static readonly PropertyInfo<string> PasswordProperty =
			RegisterProperty<string>(new PropertyInfo<string>("Password", "Senha", string.Empty));

		public static readonly PropertyInfo<string> ConfirmationPasswordProperty =
			RegisterProperty<string>(new PropertyInfo<string>("ConfirmationPassword", "Confirmação de senha", string.Empty));

		public static readonly PropertyInfo<string> NewPasswordProperty =
			RegisterProperty<string>(new PropertyInfo<string>("NewPassword", "Nova senha", string.Empty));

		public static readonly PropertyInfo<string> PasswordRecoveryQuestionProperty =
		RegisterProperty<string>(new PropertyInfo<string>("PasswordRecoveryQuestion", "Questão de recuperação da senha", string.Empty));

		public static readonly PropertyInfo<string> PasswordRecoveryAnswerProperty =
		RegisterProperty<string>(new PropertyInfo<string>("PasswordRecoveryAnswer", "Resposta a questão de recuperação da senha", string.Empty));

		public static readonly PropertyInfo<string> PasswordRecoveryAnswerConfirmationProperty =
		  RegisterProperty<string>(new PropertyInfo<string>("PasswordRecoveryAnswerConfirmation", "Confirmação da resposta de recuperação da senha", string.Empty));


		/// <summary>Metadata property registration</summary>
		public static readonly PropertyInfo<int> ConcurrencyIdProperty =
				RegisterProperty<int>(new PropertyInfo<int>("ConcurrencyId", "ConcurrencyId"));


		/// <summary>
		/// Registered as a lazily loaded child with no default, which is why the GROUPS getter
		/// checks for a missing or null field.
		/// </summary>
		public static readonly PropertyInfo<colUserXGroup> GROUPSProperty =
				RegisterProperty<colUserXGroup>(new PropertyInfo<colUserXGroup>("GROUPS", "Grupos", null, RelationshipTypes.Child | RelationshipTypes.LazyLoad));

		#endregion

	}
}
