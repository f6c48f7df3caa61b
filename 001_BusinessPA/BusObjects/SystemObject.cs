/*
 * Represents one securable item, either an entity or one of its members, together with a user
 * group's permission on it, and answers permission checks. The items come from a reflection scan
 * for NeedsAuthorizationAttribute, which is cached in a static list. Stored permissions are loaded
 * once into a static cache, and a SysAdmin entry is added for each scanned item. CheckPermission
 * reads that cache until RefreshAllPermissions clears it. SystemObjectsForGroup pairs the scanned
 * items with one group's permissions.
 */
using System;
using System.Reflection;
using System.Linq;

using System.Linq.Expressions;

using System.Collections.Generic;

using Csla;

using MineRex;
using MineRex.ViewModels;

namespace BusinessPA.BusObjects
{
    [Serializable()]
    public class SystemObject : ViewModelBase
    {
        /// <summary>
        /// Filled lazily by the AllPermissions getter and reset to null by RefreshAllPermissions.
        /// It is shared process-wide.
        /// </summary>
        static colPermission _AllPermissions = null;

        USERGROUP m_Group;
        Permission m_Permission;
        EntityTypes m_EntityType = EntityTypes.None;
        PermissionTypes m_PermissionTypes = PermissionTypes.None;
        string m_MemberName = String.Empty;
        string m_EntityName = String.Empty;

        static public colPermission AllPermissions
        {
            get 
            {
                // The first read loads stored permissions through cmdGetAllPermissions and appends
                // the SysAdmin entries. Later reads return the cached collection.
                if (_AllPermissions == null)
                {
                    _AllPermissions = colPermission.NewcolPermission(cmdGetAllPermissions.Execute());
                    AddSysAdminPermissions(_AllPermissions);
                }
                return _AllPermissions;
            }

            private set
            {
                if (_AllPermissions != value)
                    _AllPermissions = value;
            }
        }

        /// <summary>
        /// Runs a fresh scan rather than using SystemObjectList, adding one "SysAdmin" entry per
        /// item with that item's permission types. A user in that role therefore passes
        /// CheckPermission for every scanned item.
        /// </summary>
        static void AddSysAdminPermissions(colPermission perms)
        {
            foreach (SystemObject so in GetSystemObjectList())
            {
                BusinessPA.BusObjects.Permission perm = BusinessPA.BusObjects.Permission.NewPermission("0");
                perm.EntityName = so.EntityName;
                perm.EntityType = so.EntityType;
                perm.GroupName = "SysAdmin";
                perm.MemberName = so.MemberName;
                perm.PermissionTypes = so.PermissionTypes;
                perms.AddItem(perm);
            }
        }

        public SystemObject()
        {
        }

        public USERGROUP Group
        {
            get
            {
                return m_Group;
            }
            set
            {
                if (m_Group != value)
                {
                    m_Group = value;
                    OnPropertyChanged("Group");
                }
            }
        }

        public Permission Permission
        {
            get
            {
                // Built on first read when none was assigned, bound to the group's Id (or an empty
                // id) with no permission types, and raises no PropertyChanged.
                if (m_Permission == null)
                {
                    if (Group != null)
                        m_Permission = BusinessPA.BusObjects.Permission.NewPermission(Group.Id);
                    else
                        m_Permission = BusinessPA.BusObjects.Permission.NewPermission("");
                    m_Permission.EntityName = this.EntityName;
                    m_Permission.EntityType = this.EntityType;
                    m_Permission.MemberName = this.MemberName;
                    m_Permission.PermissionTypes = PermissionTypes.None;
                }
                return m_Permission;
            }
            set
            {
                if (m_Permission != value)
                {
                    m_Permission = value;
                    OnPropertyChanged("Permission");
                }
            }
        }

        /// <summary>
        /// Removes the Instance flag and keeps the rest: Sheet|Instance gives Sheet, and a value
        /// without the flag is returned unchanged.
        /// </summary>
        public EntityTypes ClassType
        {
            get
            {
                EntityTypes et = EntityTypes.None;
                if ((m_EntityType & EntityTypes.Instance) != 0)
                    et = (m_EntityType & (~EntityTypes.Instance));
                else
                    et = m_EntityType;
                return et;
            }
        }

        public bool HasInstancePermissions
        {
            get
            {
                return (m_EntityType & EntityTypes.Instance) != 0;
            }
        }

        public EntityTypes EntityType
        {
            get
            {
                return m_EntityType;
            }
            set
            {
                if (m_EntityType != value)
                {
                    m_EntityType = value;
                    OnPropertyChanged("EntityType");
                }
            }
        }

        public PermissionTypes PermissionTypes
        {
            get
            {
                return m_PermissionTypes;
            }
            set
            {
                if (m_PermissionTypes != value)
                {
                    m_PermissionTypes = value;
                    OnPropertyChanged("PermissionTypes");
                }
            }
        }

        public string MemberName
        {
            get
            {
                return m_MemberName;
            }
            set
            {
                if (m_MemberName != value)
                {
                    m_MemberName = value;
                    OnPropertyChanged("MemberName");
                }
            }
        }

        public string EntityName
        {
            get
            {
                return m_EntityName;
            }
            set
            {
                if (m_EntityName != value)
                {
                    m_EntityName = value;
                    OnPropertyChanged("EntityName");
                }
            }
        }

        /// <summary>
        /// Administrators pass at once. Anyone else passes only if they are in the role of a group
        /// whose entry matches the entity name, the exact member name, and at least one requested
        /// flag.
        /// </summary>
        public static bool CheckPermission(string entityname, string methodname = "", PermissionTypes permtype = PermissionTypes.All)
        {
            if ((Csla.ApplicationContext.User.Identity as MyIdentity).User.IsAdmin)
                return true;

            bool res = false;
            // The default empty method name matches only entity-level entries. Roles are tested in
            // order and the loop stops at the first match; with no matching entries the result is
            // false.
            foreach (string groupname in new List<string>
                (from p in AllPermissions
                 where p.EntityName == entityname &&
                     p.MemberName == methodname &&
                     (p.PermissionTypes & permtype) > PermissionTypes.None
                 select p.GroupName))
            {
                res = Csla.ApplicationContext.User.IsInRole(groupname);
                if (res)
                    break;
            }

            return res;
        }

        /// <summary>
        /// The next AllPermissions read reloads from the store and rescans. SystemObjectList is not
        /// cleared.
        /// </summary>
        public static void RefreshAllPermissions()
        {
            AllPermissions = null;
        }

        static List<SystemObject> _SystemObjectList = null;
        public static List<SystemObject> SystemObjectList { 
            get
            {
                if (_SystemObjectList == null)
                    _SystemObjectList = GetSystemObjectList();           
                return _SystemObjectList; 
            } 
        }

        static List<SystemObject> GetSystemObjectList()
        {
            List<SystemObject> cs = new List<SystemObject>();

            // Scans the entry assembly plus every assembly it references, loading each one by
            // name.
            AssemblyName[] ans = Assembly.GetEntryAssembly().GetReferencedAssemblies().Append(Assembly.GetEntryAssembly().GetName()).ToArray();
            foreach (AssemblyName an in ans)
            {
                Assembly anassembly = Assembly.Load(an);
                Type[] classes = anassembly.GetTypes();
                foreach (Type t in classes)
                {
                    Attribute ca = Attribute.GetCustomAttribute(t, typeof(NeedsAuthorizationAttribute));
                    // A type must be a CSLA business object or a MyCSLAViewModel<> and also carry
                    // the attribute at class level. Members of other types are never scanned.
                    if (Util.InheritsOrImplements(t, typeof(Csla.Core.IBusinessObject)) || Util.InheritsOrImplements(t, typeof(MyCSLAViewModel<>)))
                    {
                        if (ca != null)
                        {
                            NeedsAuthorizationAttribute na = ca as NeedsAuthorizationAttribute;
                            // Only Sheet and Report classes get an entity-level entry, with an
                            // empty MemberName.
                            if (na.EntityType == EntityTypes.Sheet || na.EntityType == EntityTypes.Report)
                                cs.Add(new SystemObject { EntityName = na.EntityName, EntityType = na.EntityType, PermissionTypes = na.PermissionTypes });
                            
                            // GetMembers returns only public members, so an attributed non-public
                            // member adds no entry.
                            foreach (MemberInfo mi in t.GetMembers())
                            {
                                ca = Attribute.GetCustomAttribute(mi, typeof(NeedsAuthorizationAttribute));
                                if (ca != null)
                                {
                                    na = ca as NeedsAuthorizationAttribute;
                                    cs.Add(new SystemObject { EntityName = na.EntityName, MemberName = na.MemberName, EntityType = na.EntityType, PermissionTypes = na.PermissionTypes });
                                }
                            }
                        }    
                    }

                }
            }
            return cs;
        }

        /// <summary>
        /// Left outer join on entity name, member name and the requested type, filtered to that
        /// type and sorted by name. An item with no matching group permission gets a null match.
        /// </summary>
        static public List<SystemObject> SystemObjectsForGroup(USERGROUP UGroup, EntityTypes entityType)
        {
            return
                new List<SystemObject>
                    (from s in SystemObjectList
                     join p in UGroup.Permissions
                         on new { s.EntityName, EntityType = entityType, s.MemberName } equals new { p.EntityName, p.EntityType, p.MemberName }
                         into cs
                         from c in cs.DefaultIfEmpty()
                         where s.EntityType == entityType
                         orderby s.EntityName                         
                         select new SystemObject()
                         {
                             // Group is set before Permission. When Permission is null, the getter
                             // later builds a blank permission for this group's Id.
                             Group = UGroup,
                             EntityName = s.EntityName,
                             EntityType = entityType,
                             MemberName = s.MemberName,
                             PermissionTypes = s.PermissionTypes,
                             Permission = c
                         });
        }
    }
}
