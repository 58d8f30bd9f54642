// Stand-in for Android's Activity and Bundle: Android creates the activity and calls OnCreate; here
// the launcher or a test does that through PerformCreate.
using System;
using Android.Content;
using Android.OS;

namespace Android.App
{
    public partial class Activity : Context
    {
        /// <summary>
        /// What Android does to start the activity: the app's files folder (MyDocuments) exists,
        /// then OnCreate runs.
        /// </summary>
        public void PerformCreate(Bundle savedInstanceState)
        {
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments, Environment.SpecialFolderOption.Create);
            OnCreate(savedInstanceState);
        }

        protected virtual void OnCreate(Bundle savedInstanceState)
        {
        }
    }
}

namespace Android.OS
{
    public class Bundle
    {
    }
}
