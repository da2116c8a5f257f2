using System.ComponentModel;

namespace ElraBex.Interfaces;

public interface INavigablePageData
{
    event PropertyChangedEventHandler PageDataUpdated;

    Type Type { get; }

    string Payload { get; }

    string PageName { get; set; }

    INavigablePageData Parent { get; }

    string PageTag { get; }
}
