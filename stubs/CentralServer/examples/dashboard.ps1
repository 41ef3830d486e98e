$Greeting = 'Hello'
$EndpointService.Register([UniversalDashboard.Models.Endpoint]@{ Name = 'greeting'; ScriptBlock = '"$Greeting from the dashboard"' })
@{ type = 'page'; title = 'Example'; children = @(@{ type = 'text'; text = $Greeting }) }
