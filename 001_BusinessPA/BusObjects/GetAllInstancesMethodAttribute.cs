using System;

namespace BusinessPA.BusObjects
{
   /// <summary>
   /// Marca o método estático que retorna todas as instâncias de uma classe de negócio.
   /// </summary>
   [AttributeUsage(AttributeTargets.Method)]
   public class GetAllInstancesMethodAttribute : Attribute
   {
   }
}
