# NATI_CLICKUP_OAUTH_CLIENT.ps1: cliente OAuth do ClickUp.
