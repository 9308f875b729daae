node -e "require('fs').writeFileSync('config.xml', '<?xml version=\'1.0\' encoding=\'utf-8\'?>\n<widget id=\'<#= PROJ.ProjVar #>\' name=\'<#= PROJ.ProjName #>\'></widget>\n')"
