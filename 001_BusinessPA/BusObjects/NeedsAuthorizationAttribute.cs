using System;

namespace BusinessPA.BusObjects
{
   /// <summary>
   /// Classe baseada em Attribute. Ela é usada para fazer marcações sobre membros de classes e propriedades
   /// para envolve-las em segurança.
   /// </summary>
   [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method | AttributeTargets.Property)]
   public class NeedsAuthorizationAttribute : Attribute
   {
      /// <summary>
      /// Nome da entidade.
      /// </summary>
      public string EntityName
      {
         get
         {
            return entityName;
         }
      }
      private string entityName;

      /// <summary>
      /// Nome do membro de classe ou propriedade.
      /// </summary>
      public string MemberName
      {
         get
         {
            return memberName;
         }
      }
      /// <summary>
      /// Initialized so that constructors taking no member name leave MemberName empty rather than
      /// null.
      /// </summary>
      private string memberName = String.Empty;

      /// <summary>
      /// Tipo de entidade.
      /// </summary>
      public EntityTypes EntityType
      {
         get
         {
            return entityType;
         }
      }
      private EntityTypes entityType;

      /// <summary>
      /// Tipo de permissão para esta entidade.
      /// </summary>
      public PermissionTypes PermissionTypes
      {
         get
         {
            return permissionTypes;
         }
      }
      private PermissionTypes permissionTypes;

      /// <summary>
      /// Inicializa uma nova instância da classe.
      /// </summary>
      /// <param name="_entityName">Nome da entidade.</param>
      /// <param name="_entityType">Tipo de entidade.</param>
      public NeedsAuthorizationAttribute(string _entityName, EntityTypes _entityType)
         : base()
      {
         // This constructor derives default permissions from the entity type, and the member name
         // stays String.Empty.
         this.entityName = _entityName;
         this.entityType = _entityType;

         // The defaults are Sheet = Create|Update|Execute = 1+4+8192 = 8197, Report =
         // Read|Update|Execute = 512+4+8192 = 8708, and Query or Transaction = Execute (8192).
         switch (this.entityType)
         {
            case EntityTypes.Sheet:
               permissionTypes = PermissionTypes.Create | PermissionTypes.Update |
                  PermissionTypes.Execute;
               break;

            case EntityTypes.Report:
               permissionTypes = PermissionTypes.Read | PermissionTypes.Update |
                  PermissionTypes.Execute;
               break;

            case EntityTypes.Query:
               permissionTypes = PermissionTypes.Execute;
               break;

            case EntityTypes.Transaction:
               permissionTypes = PermissionTypes.Execute;
               break;

            // Method, and any type without a case (Property, Field, Instance, None), keeps
            // PermissionTypes.None (0).
            case EntityTypes.Method:
               break;
         }
      }

      /// <summary>
      /// Inicializa uma nova instância da classe.
      /// </summary>
      /// <param name="_entityName">Nome da entidade.</param>
      /// <param name="_entityType">Tipo de entidade.</param>
      /// <param name="_permissionType">Tipo de permissão para esta entidade.</param>
      public NeedsAuthorizationAttribute(string _entityName, EntityTypes _entityType,
         PermissionTypes _permissionType)
         : base()
      {
         this.entityName = _entityName;
         this.entityType = _entityType;
         // Permissions are taken as given, with no default derived from the entity type.
         this.permissionTypes = _permissionType;
      }

      /// <summary>
      /// Inicializa uma nova instância da classe.
      /// </summary>
      /// <param name="_entityName">Nome da entidade.</param>
      /// <param name="_memberName">Nome do membro de classe ou propriedade.</param>
      /// <param name="_entityType">Tipo de entidade.</param>
      /// <param name="_permissionType">Tipo de permissão para esta entidade.</param>
      public NeedsAuthorizationAttribute(string _entityName, string _memberName,
         EntityTypes _entityType, PermissionTypes _permissionType)
         : this(_entityName, _entityType, _permissionType)
      {
         // Chains to the explicit-permission constructor, so only the member name is added here.
         this.memberName = _memberName;
      }
   }
}
