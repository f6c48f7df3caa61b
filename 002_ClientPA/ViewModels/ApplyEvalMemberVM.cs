using System.Collections.Generic;
using BusinessPA.DAL;
using BusinessPA.BusObjects;
using System.Windows.Data;
using System.Collections.ObjectModel;
using MineRex;
using System.Windows;
using MineRex.ViewModels;
using Csla;
using Csla.Rules;
using Csla.DataPortalClient;
using Csla.Rules.CommonRules;
namespace ClientPA.ViewModels
{
  using System.Collections.Generic;
  using System.Windows;
  /// <summary>
  /// Classe vui para as pessoas e grupos relacionados em um aplicar Avaliação
  /// </summary>  
  public class ApplyEvalMemberVM : MineRex.ViewModels.ViewModelBase
  {
    /// <summary>
    /// Fornecimento do armazenamento de variável do membro da APLICAR Avaliação
    /// </summary>
    private ApplyEVALVM m_ApplyEVAL;
    /// <summary>
    /// Fornecimento do armazenamento de variável do membro da Avaliação dos participantes
    /// </summary>
    private ParticipantEvaluationVM m_ParticipantEvaluation;
    /// <summary>
    /// Fornecimento do armazenamento de variável do membro da é expandida
    /// </summary>
    private bool m_IsExpanded;
    private bool m_IsSelected;
    private bool m_IsSelectedOnList;
    private ApplyEvalMemberVM m_Parent;
    private ApplyEvalMemberType m_MemberType;
    private System.Windows.Data.ListCollectionView m_Children;
    private ObservableCollection<ApplyEvalMemberVM> childrenSource = new ObservableCollection<ApplyEvalMemberVM>();
    /// <summary>
    /// Shared placeholder child. It is built with a null model, so its constructor returns at once
    /// and it holds no data. A group adds it so the group reports a child before its participations
    /// are built.
    /// </summary>
    private static readonly ApplyEvalMemberVM DummyChild = new ApplyEvalMemberVM(null, null, null);
    /// <summary>
    /// The model is either an EvalGroupData or a ParticipationData. Anything that is not an
    /// EvalGroupData is read as a ParticipationData. A group with zero participations gets no
    /// placeholder, so it never loads children.
    /// </summary>
    public ApplyEvalMemberVM(ApplyEVALVM applyeval, object model, ApplyEvalMemberVM parent)        
    {
      // Se, o modelo de execução é nulo, return;
      if (model == null)
      {
        // Only the placeholder takes this path, and it leaves ApplyEVAL, Parent and MemberType at
        // their defaults.
        return;
      }
      // Atribui o valor de var local para a variável da metaclasse
      this.ApplyEVAL = applyeval;
      // Atribui o valor de var local para a variável da classe pai
      this.Model = model;
      // Atribui o valor de var local para a variável da classe pai
      this.Parent = parent;
      // Se o tipo de modelo for [EvalGroupData], então,
      // Execute.
      if ((model is EvalGroupData))
      {
        // O varlocal recebe o valor do Membro de Avaliação.
        this.MemberType = ApplyEvalMemberType.EvalGroupData;
        // Se a Contagem de participantes é diferente de zero, então,
        // Execute.
        if (((model as EvalGroupData).Participations.Length != 0))
        {
          // Adiciona o conteúdo da var
          // na lista de itens.
          this.childrenSource.Add(ApplyEvalMemberVM.DummyChild);
        }
      }
      else
      {
        // Se o participante possui usuário.
        if ((string.IsNullOrEmpty((model as ParticipationData).UserParticipantId) == false))
        {
          // O varlocal recebe o valor de membro de participação do usuário.
          this.MemberType = ApplyEvalMemberType.UserParticipationData;                
        }
        else
        {
          // O varlocal recebe o valor de membro de participação não-usuário.
          this.MemberType = ApplyEvalMemberType.NonUserParticipationData;
        }
      }
    }
    /// <summary>
    /// Fornecimento da propriedade do Tem a filho boneco
    /// </summary>
    public bool HasDummyChild
    {
      get
      {
        // True only while the single entry is the shared placeholder. Once LoadChildren replaces
        // childrenSource, this stays false, so children are built only once.
        return ((((this.childrenSource != null) 
                    && (this.childrenSource.Count == 1)) 
                    && (this.childrenSource[0] == ApplyEvalMemberVM.DummyChild)) 
                    && true);
      }
    }
    /// <summary>
    /// Fornecimento da propriedade ApplyEVAL
    /// </summary>
    public ApplyEVALVM ApplyEVAL
    {
      get
      {
        return this.m_ApplyEVAL;
      }
      set
      {
        this.m_ApplyEVAL = value;
      }
    }
    /// <summary>
    /// Fornecimento da propriedade ParticipantEvaluation
    /// </summary>
    public ParticipantEvaluationVM ParticipantEvaluation
    {
      get
      {
        return this.m_ParticipantEvaluation;
      }
      set
      {
        // Se o valor de retorno não é igual a um determinado valor, então,
        // Execute.
        if ((this.m_ParticipantEvaluation != value))
        {
          // Atribui o valor de local var para a 
          // propriedade da metaclasse.
          this.m_ParticipantEvaluation = value;
          // Chama o evento de manipulação de mudanças na propriedade. 
          this.OnPropertyChanged("ParticipantEvaluation");       
        }
      }
    }
    /// <summary>
    /// Fornecimento da propriedade IsExpanded
    /// </summary>
    public bool IsExpanded
    {
      get
      {
        return this.m_IsExpanded;
      }
      set
      {
        // Se é  diferente de um determinado valor, então,
        // Execute.
        if ((this.m_IsExpanded != value))
        {
          // Atribui o valor de local var para a 
          // propriedade da metaclasse.
          this.m_IsExpanded = value;
          // Se isExpanded=true e Parent!=null, então, 
          // Execute.
          if (((this.m_IsExpanded == true) 
                      && (this.Parent != null)))
          {
            // Expanding a node sets IsExpanded on its parent, which in turn expands the parent's
            // parent, up to the root. Collapsing does not spread upward.
            this.Parent.IsExpanded = true;
          }
          // Se o TemDummyChild=TRUE, então,
          // Execute.
          if ((this.HasDummyChild == true))
          {
            // Chama o método para carregar os membros filho.
            this.LoadChildren();
          }
          // Chama o evento de manipulação de mudanças na propriedade. 
          this.OnPropertyChanged("IsExpanded");       
        }
      }
    }
    /// <summary>
    /// Fornecimento da propriedade IsSelected
    /// </summary>
    public bool IsSelected
    {
      get
      {
        return this.m_IsSelected;
      }
      set
      {
        // Se o valor de retorno não é igual a um determinado valor, então,
        // Execute.
        if ((this.m_IsSelected != value))
        {
          // Atribui o valor de local var para a 
          // propriedade da metaclasse.
          this.m_IsSelected = value;
          // Se IsSelected=true, então,
          // Atribui o valor de retorno para as variáveis corresp. do pai.
          if ((value == true))
          {
            // Se o modelo de execução é EvalGroupData, então,
            // Execute.
            if ((this.Model is EvalGroupData))
            {
              this.ApplyEVAL.SelectedEvalGroupData = (this.Model as EvalGroupData);
            }
            else
            {
              this.ApplyEVAL.SelectedParticipation = (this.Model as ParticipationData);
              // A participation member takes its group from Parent. LoadChildren always creates
              // participations with their group as parent, so Parent must be set for this branch.
              this.ApplyEVAL.SelectedEvalGroupData = (this.Parent.Model as EvalGroupData);
            }
          }
          else
          {
            // Se o modelo de execução é EvalGroupData, então,
            // Execute.
            if ((this.Model is EvalGroupData))
            {
              // Clear the shared selection only if it still points at this model. Deselecting a
              // node must not wipe a selection another node has already made.
              if (((this.ApplyEVAL.SelectedEvalGroupData != null) 
                          && (this.ApplyEVAL.SelectedEvalGroupData == this.Model)))
              {
                this.ApplyEVAL.SelectedEvalGroupData = null;
              }
            }
            else
            {
              if (((this.ApplyEVAL.SelectedParticipation != null) 
                          && (this.ApplyEVAL.SelectedParticipation == this.Model)))
              {
                this.ApplyEVAL.SelectedParticipation = null;
              }
            }
          }                    
          // Chama o evento de manipulação de mudanças na propriedade. 
          this.OnPropertyChanged("IsSelected");       
        }
      }
    }
    /// <summary>
    /// Fornecimento da propriedade IsSelectedOnList
    /// </summary>
    public bool IsSelectedOnList
    {
      get
      {
        return this.m_IsSelectedOnList;
      }
      set
      {
        // Se o valor de retorno não é igual a um determinado valor, então,
        // Execute.
        if ((this.m_IsSelectedOnList != value))
        {
          // Atribui o valor de local var para a 
          // propriedade da metaclasse.
          this.m_IsSelectedOnList = value;
          // Chama o evento de manipulação de mudanças na propriedade. 
          this.OnPropertyChanged("IsSelectedOnList");       
        }
      }
    }
    /// <summary>
    /// Fornecimento da propriedade Parent
    /// </summary>
    public ApplyEvalMemberVM Parent
    {
      get
      {
        return this.m_Parent;
      }
      private set
      {
        // Se o valor de retorno não é igual a um determinado valor, então,
        // Execute.
        if ((this.m_Parent != value))
        {
          // Atribui o valor de local var para a 
          // propriedade da metaclasse.
          this.m_Parent = value;
        }
      }
    }
    /// <summary>
    /// Fornecimento da propriedade MemberType
    /// </summary>
    public ApplyEvalMemberType MemberType
    {
      get
      {
        return this.m_MemberType;
      }
      set
      {
        // Se o valor de retorno não é igual a um determinado valor, então,
        // Execute.
        if ((this.m_MemberType != value))
        {
          // Atribui o valor de local var para a 
          // propriedade da metaclasse.
          this.m_MemberType = value;
          // Chama o evento de manipulação de mudanças na propriedade. 
          this.OnPropertyChanged("MemberType");       
        }
      }
    }
    /// <summary>
    /// Example: a group shows its Title. A participation with CustomerCode "12" and Name "Sales"
    /// shows "12 - Sales".
    /// </summary>
    public string MemberTitle
    {
      get
      {
        // Atribui o valor de retorno para a variável local
        EvalGroupData var_EvalGroupData = (this.Model as EvalGroupData);
        // Se o grupo de avaliação não for nulo, então,
        // Execute.
        if ((var_EvalGroupData != null))
        {
        return var_EvalGroupData.Title;
        }
        else
        {
          // Any model that is not a group is treated here as a ParticipationData.
          ParticipationData var_ParticipationData = (this.Model as ParticipationData);
          return ((var_ParticipationData.CustomerCode + " - ") 
                      + var_ParticipationData.Name);
        }
      }
    }
    /// <summary>
    /// Fornecimento da propriedade Filhos
    /// </summary>
    public System.Windows.Data.ListCollectionView Children
    {
      get
      {
        // Se li Children é nulo e Hasdummy child = true, então,
        // Execute.
        if (((this.m_Children == null) 
                    && (this.HasDummyChild == true)))
        {
          // Chama o método para carregar os membros filho.
          this.LoadChildren(false);
        }
        return this.m_Children;
      }
      set
      {
        // Se o valor de retorno não é igual a um determinado valor, então,
        // Execute.
        if ((this.m_Children != value))
        {
          // Atribui o valor de local var para a 
          // propriedade da metaclasse.
          this.m_Children = value;
          // Chama o evento de manipulação de mudanças na propriedade. 
          this.OnPropertyChanged("Children");       
        }
      }
    }
    /// <summary>
    /// Builds one member per participation, each with this node as parent. It works on a new
    /// collection, which also drops the placeholder.
    /// </summary>
    private void LoadChildren(bool RaisePropertyChanged = true)
    {
      // Se o tipo do modelo não for [EvalGroupData], senão é válido, ou seja,
      // Execute.
      if ((this.MemberType != ApplyEvalMemberType.EvalGroupData))
      {
        // Only groups have children. Participation members never hold the placeholder.
        return;
      }
      // Atribui o valor de retorno para a variável local: var
      // EvalGroupData var = this.Model como EvalGroupData.
      BusinessPA.DAL.EvalGroupData var = (this.Model as EvalGroupData);
      // Cria a nova lista de membros filho.
      this.childrenSource = new ObservableCollection<ApplyEvalMemberVM>();
      // Executa a lista de conteúdo de Participations - foreach(BusinessPA.DAL.ParticipationData item in var.Participations).
      foreach (ParticipationData item in var.Participations)
      {
        // Atribui o valor de retorno para o parâmetro objEvalMemberVM.
        ApplyEvalMemberVM objEvalMemberVM = new ApplyEvalMemberVM(this.ApplyEVAL, item, this);
        // Adiciona ao novo conteúdo da meta classe descendente.
        this.childrenSource.Add(objEvalMemberVM);
      }
      // When called from the Children getter, the field is set directly so no change notification
      // is raised while the property is being read.
      if (RaisePropertyChanged)
      {
        this.Children = new System.Windows.Data.ListCollectionView(((System.Collections.IList)(this.childrenSource)));
      }
      else
      {
        // Atribui o valor de retorno lvw para o atributo de retorno: Children
        this.m_Children = new System.Windows.Data.ListCollectionView(((System.Collections.IList)(this.childrenSource)));
      }
    }
  }
}
