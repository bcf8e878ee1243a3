using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;

namespace RaceDirector.Classes
{
    /// <summary>
    /// Simple static class to hold shift light warning messages that need to be displayed prominently.
    /// This data gets pulled into the setup section and the news flash section.
    /// </summary>
    public static class ShiftLightWarningManager
    {
        public static event PropertyChangedEventHandler StaticPropertyChanged;

        private static void OnStaticPropertyChanged([CallerMemberName] string propertyName = null)
        {
            StaticPropertyChanged?.Invoke(null, new PropertyChangedEventArgs(propertyName));
        }

        private static string _currentWarning;
        
        public static string CurrentWarning
        {
            get => _currentWarning;
            private set
            {
                _currentWarning = value;
                OnStaticPropertyChanged(nameof(CurrentWarning));
                OnStaticPropertyChanged(nameof(HasWarning));
            }
        }

        public static bool HasWarning => !string.IsNullOrEmpty(_currentWarning);
        
        /// <summary>
        /// Notify the user that a car was not found in the shift light database
        /// </summary>
        public static void NotifyUnknownCar(string carName)
        {
            if (string.IsNullOrEmpty(carName)) return;
            
            // Prevent duplicate notifications for the same car in the session
            if (_notifiedCars.Contains(carName))
                return;
                
            _notifiedCars.Add(carName);
            
            string message = $"Shift lights: '{carName}' not in database. Using fallback.";
            
            CurrentWarning = message;
            
            Logging.Warn($"ShiftLightWarning: {message}");
            
            // Add to news feed
            try
            {
                if (NewsManager.News != null)
                {
                    if (!NewsManager.News.Any(n => n.text == message))
                    {
                        var newsItem = new NewsManager.Items
                        {
                            text = message,
                            link = null,
                            IsUpdateNotification = false
                        };
                        NewsManager.News.Insert(0, newsItem);
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.Warn($"ShiftLightWarningManager: Could not add to news: {ex.Message}");
            }
        }
        
        public static void ClearWarning()
        {
            CurrentWarning = null;
        }

        public static void ResetSession()
        {
            _notifiedCars.Clear();
            CurrentWarning = null;
        }

        private static HashSet<string> _notifiedCars = new HashSet<string>();
    }
}
