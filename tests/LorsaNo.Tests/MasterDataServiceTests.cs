using LorsaNo.Services;

namespace LorsaNo.Tests;

/// <summary>The rules both master services share, against the LORMETO stand-in.</summary>
public class MasterDataServiceTests
{
    [Fact]
    public async Task CompanyId_zero_is_refused()
    {
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => new MasterDataService(StandIns.ApiUrl).EnsureForCompanyAsync(0));
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => new TestCaseMasterDataService(StandIns.ApiUrl).EnsureForCompanyAsync(0));
    }

    [Fact]
    public async Task A_company_with_no_masters_is_an_error()
    {
        await Assert.ThrowsAsync<InvalidOperationException>(() => new MasterDataService(StandIns.ApiUrl).EnsureForCompanyAsync(2));
        await Assert.ThrowsAsync<InvalidOperationException>(() => new TestCaseMasterDataService(StandIns.ApiUrl).EnsureForCompanyAsync(2));
    }

    [Fact]
    public async Task A_second_call_for_the_same_company_is_served_from_the_cache()
    {
        // The second service points at a closed loopback port: only the cache can answer it.
        const string nothingListens = "http://127.0.0.1:9";

        var defectMasters = await new MasterDataService(StandIns.ApiUrl).EnsureForCompanyAsync(1);
        var caseMasters = await new TestCaseMasterDataService(StandIns.ApiUrl).EnsureForCompanyAsync(1);

        // Assert.Same needs the identical instance while a new service object answers, so for this
        // to pass the cache must be shared across service instances and keyed by company.
        Assert.Same(defectMasters, await new MasterDataService(nothingListens).EnsureForCompanyAsync(1));
        Assert.Same(caseMasters, await new TestCaseMasterDataService(nothingListens).EnsureForCompanyAsync(1));
    }
}
