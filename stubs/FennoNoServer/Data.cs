// Stand-in FennoNo server: the data it holds in memory, loaded from the JSON file named on its
// command line.
using System.Text.Json.Nodes;

namespace FennoNo.SmartJobManager.Stubs.FennoNoServer;

public class Data
{
    /// <summary>The software id and secret a client registers with (POST v3 clients).</summary>
    public string SoftwareId { get; set; }
    public string SoftwareSecret { get; set; }
    public List<Client> Clients { get; set; } = new();
    public List<UserData> Users { get; set; } = new();
    public List<ProjectData> Projects { get; set; } = new();
    public List<JobData> Jobs { get; set; } = new();
    /// <summary>GET v3 server/config, served as it stands.</summary>
    public JsonObject Config { get; set; } = new();
}

public class Client
{
    public string ClientId { get; set; }
    public string ClientSecret { get; set; }
    public string ClientName { get; set; }
}

public class UserData
{
    public int Id { get; set; }
    public string Username { get; set; }
    public string Fullname { get; set; }
    public string Email { get; set; }
    public string Lang { get; set; }
    public string Password { get; set; }
    public string Pin { get; set; }
    public string Card { get; set; }
    public List<AccountData> Accounts { get; set; } = new();
    /// <summary>Quota counters, served as they stand.</summary>
    public List<JsonObject> Quotas { get; set; } = new();
    public List<int> Favorites { get; set; } = new();
}

public class AccountData
{
    public string Name { get; set; }
    public string Reference { get; set; }
    /// <summary>credit, quota or costCenter.</summary>
    public string Type { get; set; }
    public int MinCredit { get; set; }
    public LimitsData Limits { get; set; } = new();
}

/// <summary>What is left on an account: the credit (price) or the page and cost limits.</summary>
public class LimitsData
{
    public double? Price { get; set; }
    public int DenyAccess { get; set; }
    public int? Total { get; set; }
    public int? Color { get; set; }
    public int? Mono { get; set; }
    public int? Scan { get; set; }
}

public class ProjectData
{
    public int Id { get; set; }
    public string Code { get; set; }
    public string Name { get; set; }
    public string Description { get; set; }
    public bool Active { get; set; } = true;
}

public class JobData
{
    public int Id { get; set; }
    public string Submitter { get; set; }
    public string Name { get; set; }
    public DateTime DateTime { get; set; } = DateTime.Now;
    public int PageCount { get; set; }
    public int ColorCount { get; set; }
    public bool Color { get; set; }
    public int Copies { get; set; } = 1;
    public int Paper { get; set; }
    public bool? Duplex { get; set; }
    public int DataSize { get; set; }
    public double Cost { get; set; }
    public string PaymentAccount { get; set; }
    /// <summary>paused, printed or deleted.</summary>
    public string State { get; set; } = "paused";
    /// <summary>Set when the job is processed: what it was (or will be) printed with.</summary>
    public int? ProjectId { get; set; }
    public string Account { get; set; }
    public string Owner { get; set; }
    public List<QuestionData> Script { get; set; } = new();
}

public class QuestionData
{
    public int Id { get; set; }
    public int Type { get; set; }
    public string Name { get; set; }
    public List<FieldData> Fields { get; set; } = new();
    /// <summary>The id of the field the user chose, once answered.</summary>
    public int? Answer { get; set; }
    /// <summary>Asked only once the other questions are answered, as a follow-up.</summary>
    public bool FollowUp { get; set; }
}

public class FieldData
{
    public int Id { get; set; }
    public string Name { get; set; }
    /// <summary>0 text, 1 list, 2 button, 3 check, 4 dataset, 5 hidden, as the client reads it.</summary>
    public int Type { get; set; }
}
