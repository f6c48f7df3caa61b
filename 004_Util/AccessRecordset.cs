/*
 * An exception type that just forwards its message to Exception.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace MineRex
{
  public class InfoException : Exception
  {
    public InfoException(string msg) : base (msg)
    { }
  }

}
