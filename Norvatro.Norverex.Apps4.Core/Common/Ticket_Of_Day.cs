namespace Common
{
    /// <summary>
    /// Cette énumération permet de spécifier si le ticket démarre
    /// avec des événements ou des représentations.
    /// </summary>
    public enum Ticket_Of_Day { NONE, TICKETS, EVENTS }
}
