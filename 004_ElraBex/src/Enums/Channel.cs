namespace ElraBex.Enums;

public enum Channel
{
    Left,
    Right
}
