/*
 * Empty report data class with only a parameterless constructor.
 */
using System.Windows;


namespace ClientPA.Reports
{
    public class DiscRPData
    {
        public DiscRPData()
        {

        }
    }
}
