/*
 * Wraps the collection of AVF objects for one SCHA, loaded through colAVF.GetcolAVF when the view
 * model is constructed.
 */
using BusinessPA.BusObjects;
using MineRex.ViewModels;
using System.Windows.Threading;
using Csla.Wpf;
using MineRex;
using System.Windows;
using MineRex.Commands;

namespace ClientPA.ViewModels
{
    public class colAVFVM : MyCSLAViewModel<colAVF>
    {
        public colAVFVM(SCHA sch)
        {
            this.Model = colAVF.GetcolAVF(sch);
        }
    }
}
