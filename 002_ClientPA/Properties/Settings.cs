using System.Configuration;

namespace ClientPA.Properties
{
    /// <summary>The client's application settings (Properties.Settings.Default), as SCHAListVM reads them.</summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        static readonly Settings defaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        /// <summary>The program's page, where its newest version is downloaded.</summary>
        [ApplicationScopedSetting]
        [DefaultSettingValue("http://www.vendor.example/evaluator")]
        public string ProductSite
        {
            get { return (string)this["ProductSite"]; }
        }
    }
}
