/*
 * Shows or collapses a control by testing the bound PermissionTypes flags against the single
 * permission given as ConverterParameter. The parameter selects one branch of an else-if chain,
 * and each branch ANDs the integer values, making the control visible only if the tested flag is
 * fully present. FreeMode is visible whatever the bound permissions are. A parameter matching no
 * branch, including a combination of flags, leaves the control collapsed. The conversion is
 * one-way, since ConvertBack throws.
 */
using System;
using System.Windows;
using System.Windows.Data;
using BusinessPA.BusObjects;

namespace ClientPA.Converters
{
    [ValueConversion(typeof(PermissionTypes), typeof(Visibility))]
    public class PermissionToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // A value that is not PermissionTypes, such as an int of the same number, counts as no
            // permission and collapses the control.
            if (value.GetType() != typeof(PermissionTypes))
                return Visibility.Collapsed;

            PermissionTypes serverPermissions = (PermissionTypes)value;
            // The parameter must be a boxed PermissionTypes; a plain string parameter written in
            // XAML cannot be unboxed to the enum and this cast throws.
            PermissionTypes ctrlPermission = (PermissionTypes)parameter;

            // Collapsed is the default that survives whenever no branch matches or the tested bits
            // are absent.
            Visibility returnVisibility = Visibility.Collapsed;

            // Branches are chosen by equality, so only a parameter that is exactly one of the
            // listed values selects a branch.
            if (((PermissionTypes)parameter) == PermissionTypes.Administration)
            {
                // Masking with the flag and comparing the result to the flag requires all of its
                // bits to be set. Example: server Administration | SCHAEvaluation with parameter
                // Administration masks to Administration and gives Visible, while server
                // SCHAEvaluation alone masks to a result without the Administration bits and gives
                // Collapsed.
                if (((int)serverPermissions & (int)PermissionTypes.Administration) == (int)PermissionTypes.Administration)
                    returnVisibility = Visibility.Visible;
            }
            else if (((PermissionTypes)parameter) == PermissionTypes.SCHAEvaluation)
            {
                if (((int)serverPermissions & (int)PermissionTypes.SCHAEvaluation) == (int)PermissionTypes.SCHAEvaluation)
                    returnVisibility = Visibility.Visible;
            }
            else if (((PermissionTypes)parameter) == PermissionTypes.FeedbackEdit)
            {
                if (((int)serverPermissions & (int)PermissionTypes.FeedbackEdit) == (int)PermissionTypes.FeedbackEdit)
                    returnVisibility = Visibility.Visible;
            }
            else if ((PermissionTypes)parameter== PermissionTypes.PagamentoEdit)
            {
                if (((int)serverPermissions & (int)PermissionTypes.PagamentoEdit) == (int)PermissionTypes.PagamentoEdit)
                    returnVisibility = Visibility.Visible;
            }
            else if ((PermissionTypes)parameter==PermissionTypes.UsuarioCadastroEdicao)
            {
                if (((int)serverPermissions & (int)PermissionTypes.UsuarioCadastroEdicao) == (int)PermissionTypes.UsuarioCadastroEdicao)
                    returnVisibility = Visibility.Visible;
            }
            else if ((PermissionTypes)parameter==PermissionTypes.OrgUnitCadastroEdicao)
            {
                if (((int)serverPermissions & (int)PermissionTypes.OrgUnitCadastroEdicao) == (int)PermissionTypes.OrgUnitCadastroEdicao)
                    returnVisibility = Visibility.Visible;
            }
            else if ((PermissionTypes)parameter==PermissionTypes.SiteCadastroEdicao)
            {
                if (((int)serverPermissions & (int)PermissionTypes.SiteCadastroEdicao) == (int)PermissionTypes.SiteCadastroEdicao)
                    returnVisibility = Visibility.Visible;
            }
            else if ((PermissionTypes)parameter==PermissionTypes.LocalizacaoCadastroEdicao)
            {
                if (((int)serverPermissions & (int)PermissionTypes.LocalizacaoCadastroEdicao) == (int)PermissionTypes.LocalizacaoCadastroEdicao)
                    returnVisibility = Visibility.Visible;
            }
            else if ((PermissionTypes)parameter==PermissionTypes.CargoCadastroEdicao)
            {
                if (((int)serverPermissions & (int)PermissionTypes.CargoCadastroEdicao) == (int)PermissionTypes.CargoCadastroEdicao)
                    returnVisibility = Visibility.Visible;
            }
            else if ((PermissionTypes)parameter==PermissionTypes.FamiliaErgonomicaCadastroEdicao)
            {
                if (((int)serverPermissions & (int)PermissionTypes.FamiliaErgonomicaCadastroEdicao) == (int)PermissionTypes.FamiliaErgonomicaCadastroEdicao)
                    returnVisibility = Visibility.Visible;
            }
            else if ((PermissionTypes)parameter==PermissionTypes.PeriodoAvaliacaoCadastroEdicao)
            {
                if (((int)serverPermissions & (int)PermissionTypes.PeriodoAvaliacaoCadastroEdicao) == (int)PermissionTypes.PeriodoAvaliacaoCadastroEdicao)
                    returnVisibility = Visibility.Visible;
            }
            else if ((PermissionTypes)parameter==PermissionTypes.ProtocoloCadastroEdicao)
            {
                if (((int)serverPermissions & (int)PermissionTypes.ProtocoloCadastroEdicao) == (int)PermissionTypes.ProtocoloCadastroEdicao)
                    returnVisibility = Visibility.Visible;
            }
            else if ((PermissionTypes)parameter==PermissionTypes.QuestaoCadastroEdicao)
            {
                if (((int)serverPermissions & (int)PermissionTypes.QuestaoCadastroEdicao) == (int)PermissionTypes.QuestaoCadastroEdicao)
                    returnVisibility = Visibility.Visible;
            }
            else if ((PermissionTypes)parameter==PermissionTypes.GrupoAvaliacaoCadastroEdicao)
            {
                if (((int)serverPermissions & (int)PermissionTypes.GrupoAvaliacaoCadastroEdicao) == (int)PermissionTypes.GrupoAvaliacaoCadastroEdicao)
                    returnVisibility = Visibility.Visible;
            }
            else if ((PermissionTypes)parameter == PermissionTypes.FreeMode)
            {
                // FreeMode skips the mask test, so it shows the control even when the bound value
                // has no bits set.
                returnVisibility = Visibility.Visible;
            }

            return returnVisibility;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }

    }

}
