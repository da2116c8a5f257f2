/*
 * Describes a navigable page by tag, display name, type, optional payload and optional parent
 * page, built through a nested Builder whose fluent With methods set the optional parts before
 * Build copies every value into the instance. Only the page name can change afterwards; its setter
 * raises PageDataUpdated with the property name when the new value differs.
 */
using System;
using System.ComponentModel;
using ElraBex.Interfaces;

namespace ElraBex.Models
{
    public class NavigablePageData : INavigablePageData
    {
        #region Private Fields

        private string _pageName;

        #endregion
        
        public event PropertyChangedEventHandler PageDataUpdated;

        public Type Type { get; }
        public string Payload { get; }
        public string PageName { 
            get => _pageName;
            set
            {
                // Skips the event when the name is unchanged; a null value throws here because
                // Equals is called on it.
                if (value.Equals(_pageName))
                {
                    return;
                }

                _pageName = value;
                PageDataUpdated?.Invoke(this, new PropertyChangedEventArgs(nameof(PageName)));
            }
        }
        public INavigablePageData Parent { get; }
        public string PageTag { get; }

        /// <summary>
        /// Private so instances come only from Builder.Build, which passes itself here.
        /// </summary>
        private NavigablePageData(Builder builder)
        {
            PageTag = builder.PageTag;
            Type = builder.Type;
            Payload = builder.Payload;
            _pageName = builder.PageName;
            Parent = builder.ParentPageData;
        }
        
        /// <summary>
        /// Builder for NavigablePageData
        /// </summary>
        public class Builder
        {
            public Type Type { get; }
            /// <summary>
            /// Payload and parent stay null unless WithPayload or WithParent is called before
            /// Build.
            /// </summary>
            public string Payload { get; private set; }
            public string PageName { get; }
            public INavigablePageData ParentPageData { get; private set; }
            public string PageTag { get; }

            public Builder(string pageTag, string pageName, Type type)
            {
                PageTag = pageTag;
                Type = type;
                PageName = pageName;
            }

            public Builder WithPayload(string payload)
            {
                Payload = payload;
                return this;
            }

            public Builder WithParent(INavigablePageData parentPageData)
            {
                ParentPageData = parentPageData;
                return this;
            }

            public NavigablePageData Build()
            {
                return new NavigablePageData(this);
            }
        }
    }
}
