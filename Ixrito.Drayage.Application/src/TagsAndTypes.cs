namespace Ixrito.Drayage.Application;

/// <summary>The kind of a terminal appointment.</summary>
public enum AppointmentKind
{
    ImportPickup,
    EmptyReturn,
}

/// <summary>The state of a terminal appointment.</summary>
public enum AppointmentStatus
{
    Requested,
    Confirmed,
}

/// <summary>The filter chips of the dispatch board.</summary>
public enum BoardChip
{
    All,
    NoDriver,
    PullFromTerminal,
    DeliverToConsignee,
    EmptyReturn,
    RailDrayage,
}

/// <summary>A drayage booking's lifecycle state.</summary>
public enum BookingStatus
{
    Booked,
    Confirmed,
    Cancelled,
}

/// <summary>Which ports a catalogue shows.</summary>
public enum CataloguePorts
{
    InYourList,
    All,
}

/// <summary>Whether a charge is income, expense or a discount; a discount counts against the total.</summary>
public enum ChargeDirection
{
    Income,
    Expense,
    Discount,
}

/// <summary>The kind of owner a charge is filed against.</summary>
public enum ChargeOwnerKind
{
    /// <summary>
    /// IChargeStore pairs this kind with an ownerRef, and one store holds charges for every kind,
    /// so a new kind widens every charge query.
    /// </summary>
    Quote,
    Booking,
    Order,
}

/// <summary>Whether a charge applies once or per container.</summary>
public enum ChargeScope
{
    /// <summary>
    /// Header charges apply once per owner, while PerContainer charges repeat for each container.
    /// </summary>
    Header,
    PerContainer,
}

/// <summary>Whether a charge has been invoiced.</summary>
public enum ChargeState
{
    Pending,
    Invoiced,
}

/// <summary>Where a container stands in its move.</summary>
public enum ContainerStatus
{
    OnVessel,
    Available,
    ApptSet,
    OutGated,
    AtCustomer,
    EmptyReady,
    PastReturnBy,
    Returned,
    Held,
}

/// <summary>The organization classes the drayage module uses.</summary>
public static class DrayageClasses
{
    /// <summary>
    /// These are const, so their values are copied into calling assemblies at compile time;
    /// changing a value needs those callers rebuilt.
    /// </summary>
    public const string ShippingLine = "Shipping line";
    public const string TerminalOperator = "Terminal operator";
    public const string Driver = "Driver";
}

/// <summary>How a hazmat route is designated.</summary>
public enum HazmatDesignation
{
    Designated,
    Restricted,
    Preferred,
}
