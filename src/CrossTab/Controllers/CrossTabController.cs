/*
 * Builds survey result tables as JSON for two GET endpoints. The crosstab endpoint resolves
 * comma-separated banner and stub question codes to their variable labels through
 * VariableLabelDAL. It then asks DataHelper for cross tables when both sides resolved, or for
 * single-response frequency tables when only one side did. The topline-report endpoint walks every
 * question of the survey loaded by SurveyDAL and picks a table builder by question type. Every
 * topline table is computed under one fixed response filter. Both endpoints create fresh DAL and
 * helper objects per request and share no state between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Web.Http;
using System.Net.Http;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using Aldabex.PollStudio.Models;
using Aldabex.PollStudio.DAL;
using Aldabex.PollStudio.Helpers;
using PollStudioHelpers;

namespace Aldabex.CrossTab.Controllers
{
    [RoutePrefix("")]
    [AllowAnonymous]
    public class CrossTabController : ApiController
    {
        /// <summary>
        /// Returns a list of tables for the given survey. When bannerQuest or stubQuest are
        /// omitted, that side contributes nothing. If neither resolves to any variable label, the
        /// response is an empty list.
        /// </summary>
        [Route("crosstab")]
        [HttpGet]
        public IHttpActionResult CrossTabSingleResp(string surveyCode, string bannerQuest = null, string stubQuest = null)
        {
            VariableLabelDAL variableLabelDAL = new VariableLabelDAL(surveyCode);
            var dataHelper = new PollStudioHelpers.Helpers.DataHelper(surveyCode);
            var BannerValues = new List<string>();
            var StubValues = new List<string>();
            var listBanVariableLables = new List<VariableLabel>();
            var listVariableLables = new List<VariableLabel>();
            var listTable = new List<Table>();
            // Each of these ends up holding the last label matched on its side. They serve as
            // flags for whether the banner side or the stub side matched anything, and they choose
            // the branch further down.
            VariableLabel VariableLabelVar = null;
            VariableLabel VariableLabelVarOpen = null;
            Table TableTemp = null;
            // Banner values
            if (bannerQuest != null)
            {
                // Codes are split on commas without trimming, so "Q1, Q2" looks up " Q2", which
                // matches no QuestCode exactly. A code that matches nothing is skipped without
                // error.
                BannerValues = bannerQuest.Split(',').ToList();
                foreach (var banner in BannerValues)
                {
                    // Materialises the full label collection for each code and filters in memory.
                    // A question code with several labels, such as grid rows, adds every one of
                    // them, in collection order.
                    var lstVariableLabel = variableLabelDAL.GetQueryable().ToList().Where(x => banner == x.QuestCode).ToList();
                    if (lstVariableLabel.Count > 0)
                    {
                        foreach (var vl in lstVariableLabel)
                        {
                            listBanVariableLables.Add(vl);
                            VariableLabelVar = vl;
                        }
                    }
                }
            }

            // Stub Values
            if (stubQuest != null)
            {
                StubValues = stubQuest.Split(',').ToList();
                foreach (var stub in StubValues)
                {
                    var lstVariableLabel = variableLabelDAL.GetQueryable().ToList().Where(x => stub == x.QuestCode).ToList();
                    if (lstVariableLabel.Count > 0)
                    {
                        foreach (var genVl in lstVariableLabel)
                        {
                            listVariableLables.Add(genVl);
                            VariableLabelVarOpen = genVl;
                        }
                    }
                }
            }

            // Generating Table
            TableTemp = null;
            // This block is chosen only when both sides matched; the two else-if branches below
            // then never run. When both lists are non-empty, the inner count check always passes.
            if (VariableLabelVar != null && VariableLabelVarOpen != null)
            {
                if (listBanVariableLables.Count > 0 && listVariableLables.Count > 0)
                {
                    foreach (var vl in listVariableLables)
                    {
                        // Builds one cross table per stub label. The first banner label is passed
                        // as the primary banner, alongside both full label lists. For example,
                        // stub "S1" with two labels and banner "B1,B2" yields two tables.
                        TableTemp = dataHelper.CrossTabTable(vl, listBanVariableLables[0], listVariableLables, listBanVariableLables, null, null, null, true);
                        listTable.Add(TableTemp);
                    }
                }
            }

            // Referring Questions
            else if (VariableLabelVar != null)
            {
                // Banner-only case: one frequency table per banner label, flagged bannerActive so
                // the caller knows which side was supplied.
                foreach (var vl in listBanVariableLables)
                {
                    //generate Table
                    TableTemp = dataHelper.FreqSingleRespTable(vl, null, null, true);
                    TableTemp.bannerActive = true;
                    var countAll = dataHelper.CountAll(null);
                    // The first banner's base is the unfiltered total from CountAll(null), so
                    // every table here shares the same base. Convert.ToInt32 throws if that count
                    // exceeds int range.
                    TableTemp.Banners[0].Base = Convert.ToInt32(countAll);
                    var dataPoints = dataHelper.PercSingleResp(vl, null, false);
                    // Overwrites the first banner's values with the percentages from
                    // PercSingleResp for this label.
                    TableTemp.Banners[0].Values = dataPoints.Values.ToList();

                    listTable.Add(TableTemp);
                }
            }
            else if (VariableLabelVarOpen != null)
            {
                foreach (var vl in listVariableLables)
                {
                    //generate Table
                    TableTemp = dataHelper.FreqSingleRespTable(vl, null, null, true);
                    // Stub-only case mirrors the banner-only case, but sets stubActive instead of
                    // bannerActive.
                    TableTemp.stubActive = true;
                    var countAll = dataHelper.CountAll(null);
                    TableTemp.Banners[0].Base = Convert.ToInt32(countAll);
                    var dataPoints = dataHelper.PercSingleResp(vl, null, false);
                    TableTemp.Banners[0].Values = dataPoints.Values.ToList();
                    listTable.Add(TableTemp);
                }
            }

            // The list holds tables in the order their labels were matched.
            return Ok(listTable);
        }

        /// <summary>
        /// Produces one or more tables per survey question, in questionnaire order. Question types
        /// other than OpenEnd, SingleSelect, MultiSelect and Grid contribute no table. A survey
        /// with no questions returns an empty list.
        /// </summary>
        [Route("topline-report")]
        [HttpGet]
        public IHttpActionResult GetTopLineReport(string surveyCode, string bannerQuest = null, string stubQuest = null)
        {
            VariableLabelDAL variableLabelDAL = new VariableLabelDAL(surveyCode);
            var dataHelper = new PollStudioHelpers.Helpers.DataHelper(surveyCode);
            var surveyDAL = new SurveyDAL();
            var survey = surveyDAL.GetDetails(surveyCode);
            var listTable = new List<Table>();


            // Get Query
            string query = "{\"$and\":[{\"sys_survey_status\":{\"$in\":[1]}}]}";

            // The fixed query keeps only records whose sys_survey_status is 1. The same parsed
            // BsonDocument is passed to every frequency, percentage and count call below.
            BsonDocument expressionFilterQuery =
                query == null
                    ? null
                    : BsonSerializer.Deserialize<BsonDocument>(query);

            if (survey.Questionnaire.Questions.Count > 0)
            {
                // Parent Questions Loop
                for (int i = 0; i < survey.Questionnaire.Questions.Count; i++)
                {
                    // Banner values
                    var BannerValues = new List<string>();
                    Question quest = new Question();
                    var listVariableLables = new List<VariableLabel>();
                    var listBanVariableLables = new List<VariableLabel>();
                    VariableLabel VariableLabelVar = null;
                    VariableLabel VariableLabelVarOpen = null;
                    quest = survey.Questionnaire.Questions[i];
                    // Labels are matched to the question by exact code equality. A question with
                    // no labels yields no OpenEnd, SingleSelect or Grid rows.
                    var lstVariableLabel = variableLabelDAL.GetQueryable().ToList().Where(x => quest.Code == x.QuestCode).ToList();
                    if (lstVariableLabel.Count > 0)
                    {
                        foreach (var vl in lstVariableLabel)
                        {
                            listVariableLables.Add(vl);
                            VariableLabelVar = vl;
                        }
                    }

                    // Generating Table
                    Table TableTemp = null;
                    // These are independent ifs, but each compares the same Type string, so at
                    // most one branch runs per question.
                    if (quest.Type == "OpenEnd")
                    {
                        foreach (var vl in listVariableLables)
                        {
                            TableTemp = dataHelper.FreqOpenEndRespTable(vl, expressionFilterQuery, null, true);
                            var dataPoints = dataHelper.PercSingleResp(vl, expressionFilterQuery, false);
                            TableTemp.Banners[0].Values = dataPoints.Values.ToList();
                            TableTemp.Type = "OpenEnd";
                            var countAll = dataHelper.CountAll(expressionFilterQuery);
                            // The base is recomputed for every label with the same filter, so
                            // every table in the report shares one base value.
                            TableTemp.Banners[0].Base = Convert.ToInt32(countAll);
                            listTable.Add(TableTemp);
                        }
                    }
                    if (quest.Type == "SingleSelect")
                    {
                        foreach (var vl in listVariableLables)
                        {
                            TableTemp = dataHelper.FreqSingleRespTable(vl, expressionFilterQuery, null, true);
                            var dataPoints = dataHelper.PercSingleResp(vl, expressionFilterQuery, false);
                            TableTemp.Banners[0].Values = dataPoints.Values.ToList();
                            TableTemp.Type = "SingleSelect";
                            var countAll = dataHelper.CountAll(expressionFilterQuery);
                            TableTemp.Banners[0].Base = Convert.ToInt32(countAll);
                            listTable.Add(TableTemp);
                        }
                    }
                    if (quest.Type == "MultiSelect")
                    {
                        // A MultiSelect question becomes a single table built from all of its
                        // labels. Its first banner is then relabelled with the question's own code
                        // and text.
                        TableTemp = dataHelper.FreqMultiRespTable(listVariableLables, expressionFilterQuery, null, null, true);
                        var dataPoints = dataHelper.PercMultiResp(listVariableLables, expressionFilterQuery, null, true);
                        TableTemp.Banners[0].Values = dataPoints.Values.ToList();
                        TableTemp.Banners[0].Id = quest.Code;
                        TableTemp.Banners[0].Name = quest.Text;
                        TableTemp.Type = "MultiSelect";
                        var countAll = dataHelper.CountAll(expressionFilterQuery);
                        TableTemp.Banners[0].Base = Convert.ToInt32(countAll);
                        listTable.Add(TableTemp);
                    }
                    if (quest.Type == "Grid")
                    {
                        // Grid rows are first built as separate single-response tables, one per
                        // label. Only the first banner of each is kept.
                        var tab = new Table();
                        var AllTables = new List<Table>();
                        foreach (var vl in listVariableLables)
                        {
                            tab = dataHelper.FreqSingleRespTable(vl, expressionFilterQuery, null, true);
                            var dataPoints = dataHelper.PercSingleResp(vl, expressionFilterQuery, false);
                            tab.Banners[0].Values = dataPoints.Values.ToList();
                            tab.Type = "SingleSelect";
                            var countAll = dataHelper.CountAll(expressionFilterQuery);
                            tab.Banners[0].Base = Convert.ToInt32(countAll);
                            AllTables.Add(tab);
                        }
                        // The multi-response table serves as the grid's shell. Its own banners are
                        // discarded, and each row's banner is appended in label order, so a
                        // three-row grid gives one table with three banners.
                        TableTemp = dataHelper.FreqMultiRespTable(listVariableLables, expressionFilterQuery, null, null, true);
                        TableTemp.Banners.Clear();
                        foreach (var z in AllTables)
                        {
                            TableTemp.Banners.Add(z.Banners[0]);
                        }
                        TableTemp.Type = "Grid";
                        // The text is prefixed so that Q5 with text "Rate" becomes "[Q5 : Grid]
                        // Rate".
                        TableTemp.QuestText = "[" + quest.Code + " : Grid] " + quest.Text;
                        listTable.Add(TableTemp);
                    }
                }
                return Ok(listTable);
            }
            else
            {
                return Ok(listTable);
            }
        }
    }
}
