/*
 * Pairs a boolean check delegate with its stored arguments and a feedback message, so the check
 * can be run later.
 */
using System.Collections.Generic;
using System.Windows;
using MineRex.Commands;
using BusinessPA.BusObjects;

namespace ClientPA.ViewModels
{
    public delegate bool FeedbackFormulaDelegate(params object[] parlist);

    public class FeedbackFormula
    {
        string m_Feedback;

        FeedbackFormulaDelegate Function;

        object[] ParameterList;

        public string Feedback
        {
            get { return m_Feedback; }
            set { m_Feedback = value; }
        }

        public FeedbackFormula(FeedbackFormulaDelegate function, object[] parlist, string fb)
        {
            Function = function;
            ParameterList = parlist;
            Feedback = fb;
        }

        public bool Invoke()
        {
            try
            {
                // The argument array is wrapped once more so that it arrives whole as the params
                // array. Any exception, including a null delegate or a non-bool result, gives
                // false.
                return ((bool)Function.DynamicInvoke(new object[] { ParameterList }));
            }
            catch
            {
                return false;
            }
        }

        public void Invoke(ref List<string> Feedbacks)
        {
            // Unlike the other overload, errors propagate here and the delegate's return value is
            // dropped.
            Function.DynamicInvoke(new object[] { new object[] { Feedbacks } });
        }
    }
}
