/*
 * Picks an icon for a Participation row: a participant without a user id gets the non-user image,
 * and a user gets one image by role. Each image is loaded from the ClientPA assembly's Images
 * folder through a pack URI, with a new BitmapImage created per call.
 */
using System;
using System.Windows;
using System.Windows.Data;
using BusinessPA.BusObjects;

namespace ClientPA.Converters
{
    [ValueConversion(typeof(IEvalGroupMember), typeof(System.Windows.Media.Imaging.BitmapImage))]
    public class IsUserToImageConverter:System.Windows.Data.IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {            
            // Although the attribute declares IEvalGroupMember, only Participation instances are
            // converted; anything else, including null, yields null.
            if (!(value is BusinessPA.BusObjects.Participation))
                return null;
            
            var participant = value as BusinessPA.BusObjects.Participation;

            if (!string.IsNullOrEmpty(participant.UserParticipantId))
            {
                // The order of the checks sets priority, so a participant flagged both evaluated
                // and evaluator gets the evaluated icon. A user with no role flag falls through to
                // null.
                if (participant.IsEvaluated)
                    return new System.Windows.Media.Imaging.BitmapImage(new Uri(@"pack://application:,,,/ClientPA;component/Images/user.png"));
                else if (participant.IsAuxiliaryEvaluator)
                    return new System.Windows.Media.Imaging.BitmapImage(new Uri(@"pack://application:,,,/ClientPA;component/Images/auxevaluator.png"));
                else if (participant.IsEvaluator)
                    return new System.Windows.Media.Imaging.BitmapImage(new Uri(@"pack://application:,,,/ClientPA;component/Images/evaluator.png"));
            }
            else
            {
                return new System.Windows.Media.Imaging.BitmapImage(new Uri(@"pack://application:,,,/ClientPA;component/Images/nonuser.png"));
            }

            return null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }

    }

}
