/*
 * Decides whether a role action is offered for a participant. It is hidden for a non-Participation
 * value, for a participant without a user id, and when the participant already holds the role
 * passed as ConverterParameter; otherwise it is visible.
 */
using System;
using System.Windows;
using System.Windows.Data;
using BusinessPA.BusObjects;

namespace ClientPA.Converters
{
    [ValueConversion(typeof(Participation), typeof(Visibility))]
    public class ParticipantTypeToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {

            if (!(value is Participation))
                return Visibility.Collapsed;

            BusinessPA.BusObjects.Participation participant = (BusinessPA.BusObjects.Participation)value;
            // The parameter must be a boxed ParticipantRole, or this cast throws.
            BusinessPA.BusObjects.ParticipantRole partRole = (BusinessPA.BusObjects.ParticipantRole)parameter;


            if (string.IsNullOrEmpty(participant.UserParticipantId))
                return Visibility.Collapsed;

            // Each check pairs one role flag with one parameter value. Example: an evaluator who
            // is not also evaluated, with parameter Evaluated, passes all three checks and is
            // Visible.
            if ((participant.IsEvaluator) && (partRole.Equals(ParticipantRole.Evaluator)))
                return Visibility.Collapsed;

            if ((participant.IsAuxiliaryEvaluator) && (partRole.Equals(ParticipantRole.AuxiliaryEvaluator)))
                return Visibility.Collapsed;

            if ((participant.IsEvaluated) && (partRole.Equals(ParticipantRole.Evaluated)))
                return Visibility.Collapsed;

            return Visibility.Visible;

        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }

    }

}
