-- Sample data for the example and the tests (tenant ARM); it replaces whatever the tables hold.
TRUNCATE stand_in_entities, defined_list_items, scheduling_preferences, voice_profiles, voice_refinements, voice_profile_updates RESTART IDENTITY;

INSERT INTO stand_in_entities (tenant, entity_type, id, data) VALUES
('ARM', 'OrganizationAccount', 'c0000000-0000-4000-8000-000000000001', '{"_id": "c0000000-0000-4000-8000-000000000001", "OrgCode": "ACME", "OrgName": "Acme Logistics", "OrgPhone": "512-555-0100", "OrgWebsite": "https://acme.example", "IndustryVertical": "Logistics", "City": "Austin", "State": "TX", "AccountStatus": "Lead", "CampaignCode": "2026.1-LR-TX", "Recommendation": "Yes", "LeadNotes": "Met at the expo; runs 40 trucks.", "WorkstreamScore": 7, "B380Score": 6, "EmployeeCountEstimate": 120}'),
('ARM', 'OrganizationAccount', 'c0000000-0000-4000-8000-000000000002', '{"_id": "c0000000-0000-4000-8000-000000000002", "OrgCode": "BRIGHT", "OrgName": "Bright Health Clinics", "OrgPhone": "303-555-0142", "OrgWebsite": "https://bright.example", "IndustryVertical": "Healthcare", "City": "Denver", "State": "CO", "AccountStatus": "Account", "CampaignCode": "2026.2-CL-BR", "Recommendation": "Maybe", "LeadNotes": null, "WorkstreamScore": 5, "B380Score": 8, "EmployeeCountEstimate": 350}'),
('ARM', 'OrganizationAccount', 'c0000000-0000-4000-8000-000000000003', '{"_id": "c0000000-0000-4000-8000-000000000003", "OrgCode": "CORAL", "OrgName": "Coral Manufacturing", "OrgPhone": null, "OrgWebsite": null, "IndustryVertical": "Manufacturing", "City": "Tampa", "State": "FL", "AccountStatus": "Lead", "CampaignCode": "2026.1-WN", "Recommendation": null, "LeadNotes": null, "WorkstreamScore": null, "B380Score": null, "EmployeeCountEstimate": null}'),
('ARM', 'Contact', 'd0000000-0000-4000-8000-000000000001', '{"_id": "d0000000-0000-4000-8000-000000000001", "FirstName": "Dana", "LastName": "Reyes", "Title": "COO", "Email": "dana.reyes@acme.example", "MobilePhone": "555-0101", "OfficePhone": null, "OrgCode": "ACME", "OrgName": "Acme Logistics", "ContactStatus": "DecisionMaker"}'),
('ARM', 'Contact', 'd0000000-0000-4000-8000-000000000002', '{"_id": "d0000000-0000-4000-8000-000000000002", "FirstName": "Sam", "LastName": "Ortiz", "Title": "Fleet Manager", "Email": "sam.ortiz@acme.example", "MobilePhone": "555-0102", "OfficePhone": null, "OrgCode": "ACME", "OrgName": "Acme Logistics", "ContactStatus": "Contact"}'),
('ARM', 'Contact', 'd0000000-0000-4000-8000-000000000003', '{"_id": "d0000000-0000-4000-8000-000000000003", "FirstName": "Priya", "LastName": "Shah", "Title": "CFO", "Email": "priya.shah@bright.example", "MobilePhone": "555-0103", "OfficePhone": null, "OrgCode": "BRIGHT", "OrgName": "Bright Health Clinics", "ContactStatus": "DecisionMaker"}'),
('ARM', 'Contact', 'd0000000-0000-4000-8000-000000000004', '{"_id": "d0000000-0000-4000-8000-000000000004", "FirstName": "Leo", "LastName": "Kim", "Title": "IT Director", "Email": "leo.kim@bright.example", "MobilePhone": "555-0104", "OfficePhone": null, "OrgCode": "BRIGHT", "OrgName": "Bright Health Clinics", "ContactStatus": "Contact"}'),
('ARM', 'Contact', 'd0000000-0000-4000-8000-000000000005', '{"_id": "d0000000-0000-4000-8000-000000000005", "FirstName": "Maria", "LastName": "Lopez", "Title": "Plant Manager", "Email": "maria.lopez@coral.example", "MobilePhone": "555-0105", "OfficePhone": null, "OrgCode": "CORAL", "OrgName": "Coral Manufacturing", "ContactStatus": "Contact"}'),
('ARM', 'OpportunityRecord', 'e0000000-0000-4000-8000-000000000001', '{"_id": "e0000000-0000-4000-8000-000000000001", "CompanyAggregateID": "c0000000-0000-4000-8000-000000000001", "Name": "Acme fleet dispatch", "Stage": "Discovery", "Recommendation": "Yes", "Source": "lead_promotion", "Description": "Acme fleet dispatch opportunity", "WorkstreamScore": 6, "B380Score": 5, "DateCreated": "2026-11-02T15:00:00Z", "IsArchived": false}'),
('ARM', 'OpportunityRecord', 'e0000000-0000-4000-8000-000000000002', '{"_id": "e0000000-0000-4000-8000-000000000002", "CompanyAggregateID": "c0000000-0000-4000-8000-000000000002", "Name": "Bright clinic scheduling", "Stage": "Proposal", "Recommendation": "Maybe", "Source": "referral", "Description": "Bright clinic scheduling opportunity", "WorkstreamScore": 6, "B380Score": 5, "DateCreated": "2026-10-20T15:00:00Z", "IsArchived": false}'),
('ARM', 'OpportunityRecord', 'e0000000-0000-4000-8000-000000000003', '{"_id": "e0000000-0000-4000-8000-000000000003", "CompanyAggregateID": "c0000000-0000-4000-8000-000000000002", "Name": "Bright billing cleanup", "Stage": "Demo", "Recommendation": "Yes", "Source": "manual", "Description": "Bright billing cleanup opportunity", "WorkstreamScore": 6, "B380Score": 5, "DateCreated": "2026-11-18T15:00:00Z", "IsArchived": false}'),
('ARM', 'OpportunityRecord', 'e0000000-0000-4000-8000-000000000004', '{"_id": "e0000000-0000-4000-8000-000000000004", "CompanyAggregateID": "c0000000-0000-4000-8000-000000000003", "Name": "Coral line monitoring", "Stage": "Discovery", "Recommendation": null, "Source": "campaign", "Description": "Coral line monitoring opportunity", "WorkstreamScore": 6, "B380Score": 5, "DateCreated": "2026-11-25T15:00:00Z", "IsArchived": false}'),
('ARM', 'SequenceInstance', 'f0000000-0000-4000-8000-000000000001', '{"_id": "f0000000-0000-4000-8000-000000000001", "OpportunityAggregateID": "e0000000-0000-4000-8000-000000000001", "TemplateName": "Cold intro", "CurrentStep": 1, "TotalSteps": 5, "StepStatus": "PendingDraft", "IsActive": true, "DateCreated": "2026-11-03T10:00:00Z"}'),
('ARM', 'SequenceInstance', 'f0000000-0000-4000-8000-000000000002', '{"_id": "f0000000-0000-4000-8000-000000000002", "OpportunityAggregateID": "e0000000-0000-4000-8000-000000000002", "TemplateName": "Warm follow-up", "CurrentStep": 2, "TotalSteps": 4, "StepStatus": "WaitingForReply", "IsActive": true, "DateCreated": "2026-10-21T10:00:00Z"}'),
('ARM', 'SequenceInstance', 'f0000000-0000-4000-8000-000000000003', '{"_id": "f0000000-0000-4000-8000-000000000003", "OpportunityAggregateID": "e0000000-0000-4000-8000-000000000003", "TemplateName": "Demo nurture", "CurrentStep": 3, "TotalSteps": 5, "StepStatus": "Paused", "IsActive": true, "DateCreated": "2026-11-19T10:00:00Z"}'),
('ARM', 'PausedSequenceStatus', 'f0000000-0000-4000-8000-000000000003', '{"_id": "f0000000-0000-4000-8000-000000000003", "StepStatus": "WaitingForReply"}'),
('ARM', 'SequenceInstance', 'f0000000-0000-4000-8000-000000000004', '{"_id": "f0000000-0000-4000-8000-000000000004", "OpportunityAggregateID": "e0000000-0000-4000-8000-000000000004", "TemplateName": "Cold intro", "CurrentStep": 4, "TotalSteps": 4, "StepStatus": "FollowUpDue", "IsActive": true, "DateCreated": "2026-11-26T10:00:00Z"}'),
('ARM', 'SequenceInstance', 'f0000000-0000-4000-8000-000000000005', '{"_id": "f0000000-0000-4000-8000-000000000005", "OpportunityAggregateID": "e0000000-0000-4000-8000-000000000003", "TemplateName": "Proposal chase", "CurrentStep": 2, "TotalSteps": 3, "StepStatus": "WaitingForManual", "IsActive": true, "DateCreated": "2026-11-28T10:00:00Z"}'),
('ARM', 'SequenceInstance', 'f0000000-0000-4000-8000-000000000006', '{"_id": "f0000000-0000-4000-8000-000000000006", "OpportunityAggregateID": "e0000000-0000-4000-8000-000000000002", "TemplateName": "Cold intro", "CurrentStep": 5, "TotalSteps": 5, "StepStatus": "Completed", "IsActive": false, "DateCreated": "2026-09-01T10:00:00Z"}'),
('ARM', 'Campaign', 'a0000000-0000-4000-8000-000000000001', '{"_id": "a0000000-0000-4000-8000-000000000001", "Code": "2026.1-LR-TX", "Name": "Q1 Lee Research Texas", "CampaignType": "LeeResearch", "Description": "Texas logistics firms", "IsActive": true, "DateCreated": "2026-01-10T12:00:00Z", "DateUpdated": "2026-01-10T12:00:00Z"}'),
('ARM', 'Campaign', 'a0000000-0000-4000-8000-000000000002', '{"_id": "a0000000-0000-4000-8000-000000000002", "Code": "2026.2-CL-BR", "Name": "2026 Q2 Cold LinkedIn - Book Readers", "CampaignType": "ColdOutreach", "Description": null, "IsActive": true, "DateCreated": "2026-04-02T12:00:00Z", "DateUpdated": "2026-04-02T12:00:00Z"}'),
('ARM', 'Campaign', 'a0000000-0000-4000-8000-000000000003', '{"_id": "a0000000-0000-4000-8000-000000000003", "Code": "2026.1-WN", "Name": "Warm network spring", "CampaignType": "WarmNetwork", "Description": "Former colleagues", "IsActive": true, "DateCreated": "2026-03-15T12:00:00Z", "DateUpdated": "2026-03-15T12:00:00Z"}'),
('ARM', 'Campaign', 'a0000000-0000-4000-8000-000000000004', '{"_id": "a0000000-0000-4000-8000-000000000004", "Code": "2026.3-EXPO", "Name": "Fall expo follow-up", "CampaignType": "ExpoFollowUp", "Description": "Booth scans", "IsActive": true, "DateCreated": "2026-09-20T12:00:00Z", "DateUpdated": "2026-09-20T12:00:00Z"}'),
('ARM', 'Campaign', 'a0000000-0000-4000-8000-000000000005', '{"_id": "a0000000-0000-4000-8000-000000000005", "Code": "2025.4-REF", "Name": "Referral drive 2025", "CampaignType": "Referral", "Description": null, "IsActive": false, "DateCreated": "2025-10-01T12:00:00Z", "DateUpdated": "2025-10-01T12:00:00Z"}'),
('ARM', 'ActivityEvent', 'b0000000-0000-4000-8000-000000000001', '{"_id": "b0000000-0000-4000-8000-000000000001", "EventType": "CompanyCreated", "CreatedBy": "import", "Summary": "Company created: Acme Logistics", "Detail": null, "DateCreated": "2026-10-30T14:00:00Z", "OpportunityAggregateID": null, "CompanyAggregateID": "c0000000-0000-4000-8000-000000000001"}'),
('ARM', 'ActivityEvent', 'b0000000-0000-4000-8000-000000000002', '{"_id": "b0000000-0000-4000-8000-000000000002", "EventType": "OpportunityCreated", "CreatedBy": "jdoe", "Summary": "Opportunity created: Acme fleet dispatch", "Detail": null, "DateCreated": "2026-11-02T15:00:00Z", "OpportunityAggregateID": "e0000000-0000-4000-8000-000000000001", "CompanyAggregateID": "c0000000-0000-4000-8000-000000000001"}'),
('ARM', 'ActivityEvent', 'b0000000-0000-4000-8000-000000000003', '{"_id": "b0000000-0000-4000-8000-000000000003", "EventType": "SequenceAssigned", "CreatedBy": "jdoe", "Summary": "Sequence assigned: Cold intro", "Detail": null, "DateCreated": "2026-11-03T10:00:00Z", "OpportunityAggregateID": "e0000000-0000-4000-8000-000000000001", "CompanyAggregateID": "c0000000-0000-4000-8000-000000000001"}'),
('ARM', 'ActivityEvent', 'b0000000-0000-4000-8000-000000000004', '{"_id": "b0000000-0000-4000-8000-000000000004", "EventType": "ScoresUpdated", "CreatedBy": "agent", "Summary": "Scores updated: WS 7, B380 6", "Detail": "From the research sweep", "DateCreated": "2026-11-05T09:30:00Z", "OpportunityAggregateID": null, "CompanyAggregateID": "c0000000-0000-4000-8000-000000000001"}'),
('ARM', 'ActivityEvent', 'b0000000-0000-4000-8000-000000000005', '{"_id": "b0000000-0000-4000-8000-000000000005", "EventType": "CompanyCreated", "CreatedBy": "import", "Summary": "Company created: Bright Health Clinics", "Detail": null, "DateCreated": "2026-10-15T14:00:00Z", "OpportunityAggregateID": null, "CompanyAggregateID": "c0000000-0000-4000-8000-000000000002"}'),
('ARM', 'ActivityEvent', 'b0000000-0000-4000-8000-000000000006', '{"_id": "b0000000-0000-4000-8000-000000000006", "EventType": "StageChanged", "CreatedBy": "jdoe", "Summary": "Stage changed to Proposal", "Detail": null, "DateCreated": "2026-11-20T16:00:00Z", "OpportunityAggregateID": "e0000000-0000-4000-8000-000000000002", "CompanyAggregateID": "c0000000-0000-4000-8000-000000000002"}'),
('ARM', 'ActivityEvent', 'b0000000-0000-4000-8000-000000000007', '{"_id": "b0000000-0000-4000-8000-000000000007", "EventType": "ActionQueued", "CreatedBy": "agent", "Summary": "Follow-up email drafted", "Detail": "Waiting for approval", "DateCreated": "2026-12-01T08:00:00Z", "OpportunityAggregateID": "e0000000-0000-4000-8000-000000000003", "CompanyAggregateID": "c0000000-0000-4000-8000-000000000002"}'),
('ARM', 'ActivityEvent', 'b0000000-0000-4000-8000-000000000008', '{"_id": "b0000000-0000-4000-8000-000000000008", "EventType": "SequencePaused", "CreatedBy": "jdoe", "Summary": "Sequence paused at step 3", "Detail": "Demo nurture", "DateCreated": "2026-12-02T11:00:00Z", "OpportunityAggregateID": "e0000000-0000-4000-8000-000000000003", "CompanyAggregateID": "c0000000-0000-4000-8000-000000000002"}'),
('ARM', 'ActivityEvent', 'b0000000-0000-4000-8000-000000000009', '{"_id": "b0000000-0000-4000-8000-000000000009", "EventType": "CompanyCreated", "CreatedBy": "import", "Summary": "Company created: Coral Manufacturing", "Detail": null, "DateCreated": "2026-11-24T14:00:00Z", "OpportunityAggregateID": null, "CompanyAggregateID": "c0000000-0000-4000-8000-000000000003"}'),
('ARM', 'SystemLog', '90000000-0000-4000-8000-000000000001', '{"_id": "90000000-0000-4000-8000-000000000001", "JobName": "next_actions", "Status": "success", "DurationMs": 1840, "CreatedAt": "2026-12-12T13:00:05Z", "OutputSummary": "{\"actions_queued\": 3, \"opportunities_checked\": 4}"}'),
('ARM', 'SystemLog', '90000000-0000-4000-8000-000000000002', '{"_id": "90000000-0000-4000-8000-000000000002", "JobName": "daily_digest", "Status": "success", "DurationMs": 920, "CreatedAt": "2026-12-12T12:00:02Z", "OutputSummary": "{\"sent\": true, \"items\": 6}"}'),
('ARM', 'SystemLog', '90000000-0000-4000-8000-000000000003', '{"_id": "90000000-0000-4000-8000-000000000003", "JobName": "follow_up_check", "Status": "error", "DurationMs": 310, "CreatedAt": "2026-12-12T11:00:01Z", "OutputSummary": "{\"error\": \"mail server timed out\"}"}'),
('ARM', 'SystemLog', '90000000-0000-4000-8000-000000000004', '{"_id": "90000000-0000-4000-8000-000000000004", "JobName": "daily_research_sweep", "Status": "success", "DurationMs": 15400, "CreatedAt": "2026-12-12T06:00:10Z", "OutputSummary": "{\"companies_researched\": 3, \"scores_updated\": 1}"}'),
('ARM', 'SystemLog', '90000000-0000-4000-8000-000000000005', '{"_id": "90000000-0000-4000-8000-000000000005", "JobName": "stale_lead_reeval", "Status": "success", "DurationMs": 2200, "CreatedAt": "2026-12-11T07:00:04Z", "OutputSummary": "{\"leads_checked\": 2, \"requalified\": 0}"}'),
('ARM', 'SystemLog', '90000000-0000-4000-8000-000000000006', '{"_id": "90000000-0000-4000-8000-000000000006", "JobName": "next_actions", "Status": "error", "DurationMs": 95, "CreatedAt": "2026-12-11T13:00:01Z", "OutputSummary": "{\"error\": \"agents service unavailable\"}"}'),
('ARM', 'SystemLog', '90000000-0000-4000-8000-000000000007', '{"_id": "90000000-0000-4000-8000-000000000007", "JobName": "follow_up_check", "Status": "success", "DurationMs": 450, "CreatedAt": "2026-12-10T11:00:01Z", "OutputSummary": "{\"follow_ups_due\": 1}"}')
ON CONFLICT DO NOTHING;

INSERT INTO defined_list_items (defined_list_type, defined_list_value, defined_list_description, defined_list_default, defined_list_sort) VALUES
('Industry', 'Logistics', NULL, true, 1),
('Industry', 'Healthcare', NULL, false, 2),
('Industry', 'Manufacturing', NULL, false, 3),
('Industry', 'Retail', NULL, false, 4),
('Industry', 'Professional Services', NULL, false, 5),
('CampaignType', 'LeeResearch', 'Lee Research', true, 1),
('CampaignType', 'ColdOutreach', 'Cold Outreach', false, 2),
('CampaignType', 'WarmNetwork', 'Warm Network', false, 3),
('CampaignType', 'ExpoFollowUp', 'Expo Follow-up', false, 4),
('CampaignType', 'Referral', 'Referral', false, 5),
('CampaignType', 'Manual', 'Manual', false, 6),
('NoteType', 'Call', NULL, true, 1),
('NoteType', 'Meeting', NULL, false, 2),
('NoteType', 'Email', NULL, false, 3),
('NoteType', 'Note', NULL, false, 4),
('AccountStatusLabel', 'Lead', 'Lead (prospect)', true, 1),
('AccountStatusLabel', 'Account', 'Active Account', false, 2),
('AccountStatusLabel', 'Archived', 'Archived', false, 3);

-- The example's signed-in user (SignIn:UserName); Arizona keeps MST all year.
INSERT INTO scheduling_preferences (user_name, time_zone) VALUES ('jdoe', 'America/Phoenix');

-- Two voice profiles (Jordan is the page's default), with refinements in each state and one applied update.
INSERT INTO voice_profiles (owner_name, content, version, updated_at, last_analyzed_at, core_patterns, anti_patterns, style_rules) VALUES
('Jordan', '# Jordan''s Content Voice

## Tone
Plain, warm and direct. Write the way Jordan talks on a call: short sentences, one idea each.

## Openings
Start with the reason for writing. No small talk in the first line.

<!-- REFINED: 2026-11-20 -->
**[Learned 2026-11-20]** Name the customer''s own words from the last call in the first sentence.

## Sign-offs
End with one clear next step and a first name. No "Best regards".', 4, '2026-12-01 10:00:00+00', '2026-11-30 08:00:00+00', '[
  {
    "id": "short_sentences",
    "name": "Short sentences",
    "description": "One idea per sentence; split anything over twenty words."
  },
  {
    "id": "reason_first",
    "name": "Reason first",
    "description": "The first sentence says why you are writing."
  }
]', '[
  {
    "id": "anti_1",
    "rule": "Never open an email with \"I hope this finds you well\"."
  },
  {
    "id": "anti_2",
    "rule": "Never use \"circle back\" or \"touch base\"."
  }
]', '[
  {
    "id": "style_1",
    "rule": "Use the customer''s first name once, at the start."
  },
  {
    "id": "style_2",
    "rule": "Keep emails under 120 words."
  }
]'),
('Casey', '# Casey''s Content Voice

## Tone
Upbeat and precise. Numbers before adjectives.', 1, '2026-11-15 10:00:00+00', NULL, '[
  {
    "id": "numbers_first",
    "name": "Numbers first",
    "description": "Lead with the figure, then explain it."
  }
]', '[
  {
    "id": "anti_1",
    "rule": "Never use \"synergy\"."
  }
]', '[
  {
    "id": "style_1",
    "rule": "Always end with a question."
  }
]');
INSERT INTO voice_refinements (profile_id, status, source, proposed_change, confidence, evidence, created_at, resolved_at) VALUES
(1, 'Pending', 'sent_email', 'Ask one question per email, at the end.', 0.82, 'Seen in 9 of 12 sent emails this month.', '2026-12-10 09:00:00+00', NULL),
(1, 'Pending', 'correction', 'Say "thanks" rather than "thank you so much".', 0.45, 'You changed it in 3 drafts.', '2026-12-11 09:00:00+00', NULL),
(1, 'Applied', 'draft_edit', 'Name the customer''s own words from the last call in the first sentence.', 0.74, 'Your edits to 4 drafts.', '2026-11-19 09:00:00+00', '2026-11-20 12:00:00+00'),
(1, 'Expired', 'sent_email', 'Use bullet lists for pricing.', 0.31, 'Seen in 2 emails.', '2026-10-01 09:00:00+00', '2026-10-31 09:00:00+00');
INSERT INTO voice_profile_updates (profile_id, source, status, summary, detail, created_at) VALUES
(1, 'manual', 'Applied', 'Adds a style rule.', 'Always keep emails under 120 words.', '2026-11-25 15:00:00+00');
