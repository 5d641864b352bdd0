/*
 * Tests WorkflowCleaner on one recorded order workflow that contains each kind of redundant step
 * once. The first test cleans it and checks the change report, the surviving actions, the
 * renumbering and the test data. It then replays the result in Chrome against a LocalSite page.
 * The second test cuts the same recording down to steps the cleaner should keep and expects an
 * empty report.
 */
using AlriMex.Core.Cleanup;
using AlriMex.Core.Model;
using static AlriMex.Tests.ReplayTests;

namespace AlriMex.Tests;

public sealed class CleanupTests
{
    /// <summary>
    /// The button writes 'Hi ' plus the current name field into #msg, so the assertion's expected
    /// "Hi Ada" only holds if the cleaned workflow still types the second test value.
    /// </summary>
    private const string Page = """
        <title>Order</title><input id="name" aria-label="Name"><button onclick="document.getElementById('msg').textContent = 'Hi ' + document.getElementById('name').value">Go</button><p id="msg"></p>
        """;

    // Every rule once: a repeated Navigate, a focusing Click, an overwritten Fill.
    private static Workflow Recorded()
    {
        // One target object is shared by the Click and both Fills, so all three act on the same
        // element.
        var name = Target("order.name", "input", ("both", "css", "#name"));
        var workflow = new Workflow
        {
            Steps =
            [
                new() { Action = StepAction.Navigate },
                new() { Action = StepAction.Navigate },
                new() { Action = StepAction.Click, Target = name },
                new() { Action = StepAction.Fill, Target = name, Parameter = new() { Name = "name" } },
                new() { Action = StepAction.Fill, Target = name, Parameter = new() { Name = "name2" } },
                new() { Action = StepAction.Click, Target = Target("order.go", "button", ("playwright", "role", "button|Go")) },
                new() { Action = StepAction.Assert, Target = Target("order.msg", "p", ("both", "css", "#msg")), Assertion = new() { Kind = AssertionKind.TextEquals, Expected = "${expectedMsg}" } },
            ],
            TestCases = [new() { Id = "TC001", Values = [new() { Parameter = "name", Value = "A" }, new() { Parameter = "name2", Value = "Ada" }, new() { Parameter = "expectedMsg", Value = "Hi Ada" }] }],
        };
        return workflow;
    }

    [Fact]
    public async Task Cleaning_reports_one_change_per_case_and_the_workflow_still_replays()
    {
        using var site = new LocalSite(new() { ["/"] = Page });
        var project = new Project { Id = "p", Environments = [new() { BaseUrl = site.Url }], Workflows = [Recorded()] };
        var workflow = project.Workflows[0];

        var report = WorkflowCleaner.Clean(workflow);

        // Seven steps go in and four come out: the repeated Navigate, the Click on the field that
        // is then filled, and the first of the two Fills are dropped. Changes carries their
        // original numbers 2, 3 and 4.
        Assert.Equal((7, 4), (report.StepsBefore, report.StepsAfter));
        Assert.Equal([2, 3, 4], report.Changes.Select(c => c.StepNumber));
        Assert.Equal([StepAction.Navigate, StepAction.Fill, StepAction.Click, StepAction.Assert], workflow.Steps.Select(s => s.Action));
        Assert.Equal([1, 2, 3, 4], workflow.Steps.Select(s => s.Number));
        // The value for the dropped Fill's parameter "name" is also removed from the test case.
        // Only the values still used by a step remain.
        Assert.Equal(["name2", "expectedMsg"], workflow.TestCases[0].Values.Select(v => v.Parameter));
        var run = await new AlriMex.Recorder.Replayer(project, workflow).RunAsync(new() { Browser = "chrome", ArtifactsDirectory = Directory.CreateTempSubdirectory().FullName });
        Assert.Equal("passed", run.Status);
    }

    [Fact]
    public void A_clean_workflow_and_steps_that_do_more_than_their_action_are_left_alone()
    {
        var workflow = Recorded();
        // RemoveRange leaves Navigate, Fill name, Fill name2, Click Go, Assert. RemoveAt then
        // drops Fill name. The Insert below puts a Click on the field at index 1, taking its
        // target from Fill name2, which sits at index 1 before the insert.
        workflow.Steps.RemoveRange(1, 2);
        workflow.Steps.RemoveAt(1);
        // OpensPage makes this Click do more than focus the field, so it must survive even though
        // a Fill on the same element follows.
        workflow.Steps.Insert(1, new() { Action = StepAction.Click, Target = workflow.Steps[1].Target, OpensPage = "popup1" });

        var report = WorkflowCleaner.Clean(workflow);

        Assert.False(report.HasChanges);
        Assert.Equal(report.StepsBefore, report.StepsAfter);
    }
}
