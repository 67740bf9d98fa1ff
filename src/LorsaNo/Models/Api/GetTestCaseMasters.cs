/*
 * Request and response shapes for fetching test case masters: a company ID goes in, and status and
 * priority lists come out.
 */
using System.Collections.Generic;

namespace LorsaNo.Views
{
    public sealed class GetTestCaseMastersRequestDto
    {
        public int CompanyID { get; set; }
    }

    public sealed class GetTestCaseMastersResponseDto
    {
        public List<TestCaseMasterDto> TestCaseStatus { get; set; } = new();
        public List<TestCaseMasterDto> TestCasePriority { get; set; } = new();
    }
}
