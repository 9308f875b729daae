// Menu of <#= PROJ.ProjName #>
var menu = <#= JSON.stringify(PROJ.Menu) #>;
var languages = <#= PROJ.LanguageJson #>;
